using System.Web.UI;
using System.Web.UI.WebControls;
using My;

namespace NorraNo.ControlTemplates.NorraNo
{
    /// <summary>
    /// Edits a URL parameter as a description (mVal1) and an address (mVal2).
    /// </summary>
    public partial class ControlUrlPicker : UserControl
    {
        protected TextBox txtDescription;
        protected TextBox txtUrl;

        public ValuesGroup<string, string> UrlValue
        {
            get { return new ValuesGroup<string, string>() { mVal1 = txtDescription.Text, mVal2 = txtUrl.Text }; }
            set { txtDescription.Text = value.mVal1; txtUrl.Text = value.mVal2; }
        }
    }
}
