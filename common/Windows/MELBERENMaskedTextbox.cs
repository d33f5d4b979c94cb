// The product's text box of the login and forgot-password forms (user, group and proxy fields).
using System.Windows.Controls;

namespace IxtaVel.Common
{
    /// <summary>
    /// A TextBox: typing, the bindable Text, LostFocus updates of its binding, focus, tab order
    /// and enabling all come from TextBox.
    /// </summary>
    public class MELBERENMaskedTextbox : TextBox
    {
    }
}
