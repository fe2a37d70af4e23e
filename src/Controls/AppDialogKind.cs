/*
 * Kinds of app dialog: a warning, an error or an info message.
 */
namespace BradaRo.Controls;

public enum AppDialogKind
{
    Warning = 0,
    Error = 1,
    Info = 2
}
