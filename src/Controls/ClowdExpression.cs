/*
 * Expression choices: smile, wink, big grin, surprised or sleepy.
 */
namespace BradaRo.Controls;

public enum ClowdExpression
{
    Smile = 0,
    Wink = 1,
    BigGrin = 2,
    Surprised = 3,
    Sleepy = 4
}
