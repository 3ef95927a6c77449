/*
 * Builds client-side JavaScript as strings for SharePoint pages. Small Code* helpers return single
 * statements, and the Function* helpers return whole named function definitions. These pieces are
 * meant to be concatenated and then registered through SetStartupScript or placed in event
 * attributes and link URLs. Arguments are inserted into the script text as is, so callers must
 * pass values that fit inside the quotes around them.
 */
using System;
using System.Linq;

namespace My
{
    public static class JavaScriptBuilder
    {
        public static void SetStartupScript(object thisClass, System.Web.UI.Page page, string scriptCode)
        {
            // A fresh GUID in the key makes every call register its own block, so calls never
            // replace one another. The tag is added here, so scriptCode must be bare statements.
            page.ClientScript.RegisterStartupScript(thisClass.GetType(), "script" + Guid.NewGuid().ToString("N"), "<script type=text/javascript>" + scriptCode + "</script>");
        }

        public static string GetScriptInBodyForEvent(string scriptCode)
        {
            // Lets the handler run its code and then allow the event's default action, e.g. "f();"
            // becomes "f(); return true;".
            return scriptCode + " return true;";
        }

        public static string GetScriptInBodyForUrl(string scriptCode)
        {
            // Wraps code for use as a link href, e.g. "f();" gives "javascript:{f();}".
            return "javascript:{" + scriptCode + "}";
        }

        public static string GetFunctionUniquePrefixInClass(object thisClass)
        {
            // Dots become underscores so the prefix is usable in a JavaScript identifier, e.g.
            // type My.JavaScriptBuilder gives "My_JavaScriptBuilder_".
            return thisClass.GetType().FullName.Replace(".", "_") + "_";
        }

        public static string CodeDoCloseDialog()
        {
            // Closes the dialog that hosts this page through the frame element that contains it,
            // so it only works inside such a frame.
            return "window.frameElement.commitPopup();";
        }

        public static string CodeDoPostBack()
        {
            return CodeDoPostBack("");
        }

        public static string CodeDoPostBack(string arg)
        {
            // Posts back with "__Page" as the event target, e.g. arg x gives
            // __doPostBack("__Page", "x");. arg must not contain a double quote or a backslash,
            // since it goes inside the literal unchanged.
            return "__doPostBack(\"__Page\", \"" + arg + "\");";
        }

        public static string CodeDoShowMessage(string message)
        {
            // message sits inside single quotes unchanged, so it must not contain a single quote
            // or a line break.
            return "alert('" + message + "');";
        }

        public static string CodeSetTitleSharepointListDialog(string title)
        {
            return "document.title = \"" + title + "\";";
        }

        public static string CodeDoOpenInNewWindow(string url, int width, int height)
        {
            // Using the fixed window name 'mywindow' makes repeated calls load into the same
            // browser window instead of opening new ones.
            return "window.open('" + url + "','mywindow','width=" + width + ",height=" + height + ",toolbar=yes,location=yes,directories=yes,status=yes,menubar=yes,scrollbars=yes,copyhistory=yes,resizable=yes');";
        }

        public static string CodeSetRibbonEvents(string[] ribbonButtonIds)
        {
            // The script is built without line breaks. At run time it sets a postback onclick on
            // every anchor whose id contains one of the button ids. This is a substring match, so
            // "Save" also matches "Ribbon.Save-Large". The argument is built by
            // Shared.ConvertToClientControlEventArg with the ribbon sender, the text
            // "+buttonName+" and "False". Inside the Function body string, that text splices each
            // matched name in at run time. The C# sequence \\\" yields \" in JavaScript.
            return "    var allLinks = document.getElementsByTagName(\"A\");" +
                   "    var buttons = [" + Shared.ArrayToString(ribbonButtonIds.Select(it => "\"" + it + "\"").ToArray(), ", ") + "];" +
                   "    for (var i = 0; i < allLinks.length; i++)" +
                   "    {" +
                   "        var link = allLinks[i];" +
                   "        for (var i2 = 0; i2 < buttons.length; i2++)" +
                   "        {" +
                   "            var buttonName = buttons[i2];" +
                   "            if (link.id.indexOf(buttonName) != -1)" +
                   "            {" +
                   "                link.onclick =" +
                   "                    new Function(\"__doPostBack(\\\"__Page\\\", \\\"" + Shared.ConvertToClientControlEventArg(Consts.mSenderRibbon, "\"+buttonName+\"", Convert.ToString(false)) + "\\\");return true;\");" +
                   "            }" +
                   "        }" +
                   "    }";
        }

        public static string FunctionGetCaretPosition()
        {
            // The generated function focuses the box and returns the caret offset. Where
            // document.selection exists, it reads charCodeAt(2) of the selection bookmark at the
            // caret. It then moves the caret to 0, reads the value again, and returns the
            // difference, restoring the caret there; e.g. 17 and 12 give 5. Otherwise it returns
            // selectionStart when setSelectionRange exists, else 0.
            return "function FunctionGetCaretPosition(parTextBoxId)" + Environment.NewLine +
                   "{" + Environment.NewLine +
                   "    var textBox = document.getElementById(parTextBoxId);" + Environment.NewLine +
                   "    textBox.focus();" + Environment.NewLine +
                   "" + Environment.NewLine +
                   "    var ret = 0;" + Environment.NewLine +
                   "" + Environment.NewLine +
                   "    /* Internet Explorer Caret Position (TextArea) */" + Environment.NewLine +
                   "    if (document.selection && document.selection.createRange)" + Environment.NewLine +
                   "    {" + Environment.NewLine +
                   "        var fncCharCodeAt2 =" + Environment.NewLine +
                   "        new Function(\"return document.selection.createRange().getBookmark().charCodeAt(2);\");" + Environment.NewLine +
                   "        var fncSetCaretPosition =" + Environment.NewLine +
                   "        new Function(\"parTextBoxId\", \"parPosition\", \"var textBox=document.getElementById(parTextBoxId); textBox.focus(); if (textBox.setSelectionRange){textBox.setSelectionRange(parPosition, parPosition); } else if (textBox.createTextRange) { var range = textBox.createTextRange(); range.collapse(true); range.moveEnd(\\\"character\\\", parPosition); range.moveStart(\\\"character\\\", parPosition); range.select(); } return true;\");" + Environment.NewLine +
                   "" + Environment.NewLine +
                   "        var charCodeAt2 = document.selection.createRange().getBookmark().charCodeAt(2);" + Environment.NewLine +
                   "        fncSetCaretPosition(parTextBoxId, 0);" + Environment.NewLine +
                   "        var charCodePos0 = document.selection.createRange().getBookmark().charCodeAt(2);" + Environment.NewLine +
                   "        ret = charCodeAt2 - charCodePos0;" + Environment.NewLine +
                   "        fncSetCaretPosition(parTextBoxId, ret);" + Environment.NewLine +
                   "    }" + Environment.NewLine +
                   "    /* Firefox Caret Position (TextArea) */" + Environment.NewLine +
                   "    else" + Environment.NewLine +
                   "    {" + Environment.NewLine +
                   "        if (textBox.setSelectionRange)" + Environment.NewLine +
                   "            ret = textBox.selectionStart;" + Environment.NewLine +
                   "    }" + Environment.NewLine +
                   "" + Environment.NewLine +
                   "    return ret;" + Environment.NewLine +
                   "}";
        }

        public static string FunctionSetCaretPosition()
        {
            // The generated function leaves an empty selection at parPosition. It uses
            // setSelectionRange when available; otherwise it collapses a text range to the start
            // and moves both ends parPosition characters.
            return "function FunctionSetCaretPosition(parTextBoxId, parPosition)" + Environment.NewLine +
                   "{" + Environment.NewLine +
                   "\tvar textBox=document.getElementById(parTextBoxId);" + Environment.NewLine +
                   "\ttextBox.focus(); " + Environment.NewLine +
                   "\tif (textBox.setSelectionRange)" + Environment.NewLine +
                   "\t{" + Environment.NewLine +
                   "\t\ttextBox.setSelectionRange(parPosition, parPosition); " + Environment.NewLine +
                   "\t}" + Environment.NewLine +
                   "\telse if (textBox.createTextRange) " + Environment.NewLine +
                   "\t{ " + Environment.NewLine +
                   "\t\tvar range = textBox.createTextRange(); " + Environment.NewLine +
                   "\t\trange.collapse(true); " + Environment.NewLine +
                   "\t\trange.moveEnd(\"character\", parPosition);" + Environment.NewLine +
                   "\t\trange.moveStart(\"character\", parPosition);" + Environment.NewLine +
                   "\t\trange.select();" + Environment.NewLine +
                   "\t} " + Environment.NewLine +
                   "\treturn true;" + Environment.NewLine +
                   "}";
        }

        /// <summary>
        /// Returns null; concatenated into a script it adds nothing, since C# treats null as empty
        /// in string concatenation.
        /// </summary>
        public static string FunctionCopyToClipboard()
        {
            return null;
        }

        public static string FunctionSelectControlText()
        {
            return null;
        }

        /// <summary>
        /// Returns an empty string, so callers that combine these pieces get no extra code.
        /// </summary>
        public static string FunctionShowDialog()
        {
            return @"";
        }

        public static string FunctionPageLoad()
        {
            return @"";
        }

        public static string CodeDialogUrlParametersStaticVariablesGuid()
        {
            return "";
        }
    }
}
