using System;
using System.Linq;
using System.Text;
using System.Resources;
using System.IO.Compression;
using System.Security.Permissions;
using System.Xml;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Meetings;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.UserCode;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;

namespace My
{
    /// <summary>
    /// Contains methods that are used in SharePoint visual web parts
    /// </summary>
    public static partial class Shared
    {
        #region Legacy

        /// <summary>
        /// Schedule is a "&lt;;&gt;"-concatenated string array
        /// </summary>
        /// <param name="dateScheduleStrings"></param>
        /// <returns></returns>
        public static string ConvertToScheduleDateTimes(string[] dateScheduleStrings)
        {
            return ArrayToString(dateScheduleStrings, Consts.mDelimiterL1);
        }

        public static string[] ConvertFromScheduleDateTimes(string spListItemFieldTimes)
        {
            // An empty input yields one empty entry, not an empty array.
            return spListItemFieldTimes.Split(new[] { Consts.mDelimiterL1 }, StringSplitOptions.None);
        }

        /// <summary>
        /// This string property is compound: Type-Guid-CAMLQuery (CAML query is encoded in Base64 string)
        /// </summary>
        /// <param name="listItemsType"></param>
        /// <param name="spListItemGuid"></param>
        /// <param name="camlQuery"></param>
        /// <returns></returns>
        public static string ConvertFromSelectedItems(ListItemsType listItemsType, string spListItemGuid, string camlQuery)
        {
            // Null values become empty so there are always three parts. Base64 output has no '<'
            // or ';', so the query cannot add a "<;>" separator.
            return listItemsType + Consts.mDelimiterL1 + (spListItemGuid ?? "") + Consts.mDelimiterL1 + ConvertToBase64(camlQuery ?? "");
        }

        public static void ConvertToSelectedItems(string spListItemSelectedItems, out ListItemsType? listItemsType, out string spSelectedListItemGuid, out string camlQuery)
        {
            var arr = spListItemSelectedItems.Split(new[] { Consts.mDelimiterL1 }, StringSplitOptions.None);
            // Any other part count yields all nulls rather than a partial result.
            if (arr.Length != 3)
            {
                listItemsType = null;
                spSelectedListItemGuid = null;
                camlQuery = null;
                return;
            }

            listItemsType = TryParse<ListItemsType>(arr[0]);
            spSelectedListItemGuid = arr[1];
            // Convert.FromBase64String throws FormatException on text that is not valid Base64.
            camlQuery = ConvertFromBase64(arr[2]);
        }

        /// <summary>
        /// Contains properties: InProgressStepIndex, ScheduleTimeIndex
        /// </summary>
        /// <param name="spListItemWorkflowInProgressInfo"></param>
        /// <returns></returns>
        public static void ConvertFromWorkflowInProgressInfo(string spListItemWorkflowInProgressInfo, out int? inProgressStepIndex, out int? scheduleTimeIndex)
        {
            inProgressStepIndex = null;
            scheduleTimeIndex = null;
            
            // Parts that do not parse as int are dropped before counting, so the result is
            // accepted when exactly two parts parse, whatever else is present.
            var ints = spListItemWorkflowInProgressInfo
                .Split(new[] { Consts.mDelimiterL1 }, StringSplitOptions.None)
                .Select(it => new { val = it, tryVal = TryParse<int>(it) })
                .Where(e => e.tryVal.HasValue)
                .Select(e => e.tryVal.Value)
                .ToArray();

            if (ints.Length != 2)
            {
                return;
            }

            inProgressStepIndex = ints[0];
            scheduleTimeIndex = ints[1];
        }

        public static string ConvertToWorkflowInProgressInfo(int inProgressStepIndex, int scheduleTimeIndex)
        {
            return inProgressStepIndex + Consts.mDelimiterL1 + scheduleTimeIndex;
        }

        public static string ConvertFromBase64(string base64String)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64String));
        }

        public static string ConvertToBase64(string str)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// Returns date and an additional boolean property describing if the date indicates last day of month
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="isLastDay"></param>
        /// <returns></returns>
        public static string ConvertToDateScheduleString(DateTime dateTime, bool isLastDay)
        {
            // "<;;>" does not contain "<;>", so these strings can sit inside a "<;>"-joined
            // schedule list without being split apart. Ticks are culture-independent, but
            // DateTimeKind is not stored.
            return dateTime.Ticks + Consts.mDelimiterL2 + isLastDay;
        }

        public static void ConvertFromDateScheduleString(string dateScheduleString, out DateTime? dateTime, out bool? isLastDay)
        {
            dateTime = null;
            isLastDay = null;
            
            var ints = dateScheduleString.Split(new[] { Consts.mDelimiterL2 }, StringSplitOptions.None);
            if (ints.Length != 2)
            {
                return;
            }

            var tryDate = TryParse<long>(ints[0]);
            bool tryIsLastDay;
            var ok = bool.TryParse(ints[1], out tryIsLastDay);

            if (tryDate.HasValue && ok)
            {
                // The rebuilt value has Kind Unspecified. Ticks outside the DateTime range throw
                // here.
                dateTime = new DateTime(tryDate.Value);
                isLastDay = tryIsLastDay;
            }
        }
        
        /// <summary>
        /// DateScheduleLastRun is a "&lt;;&gt;"-concatenated array of date-time in ticks long presentation (if a date-time is empty it is equal to string.Empty)
        /// </summary>
        /// <param name="spListItemLastRunValue"></param>
        /// <returns></returns>
        public static DateTime?[] ConvertFromDateTimesLastRun(string spListItemLastRunValue)
        {
            var stringArrayTimeTicks = spListItemLastRunValue.Split(new [] { Consts.mDelimiterL1 }, StringSplitOptions.None);

            return stringArrayTimeTicks
                .Select(it =>
                {
                    long ticks;
                    // Empty or non-numeric entries become null in the same position, so indexes
                    // line up with the stored list.
                    return new { val = it, tryDate = long.TryParse(it, out ticks) ? new DateTime(ticks) : (DateTime?)null };
                })
                .Select(it => it.tryDate)
                .ToArray();
        }

        /// <summary>
        /// Converts date-time array to "&lt;;&gt;"-concatenated string
        /// </summary>
        /// <param name="dateTimes"></param>
        /// <returns></returns>
        public static string ConvertToDateTimesLastRun(DateTime?[] dateTimes)
        {
            // Null is written as an empty string, which reads back as null.
            return ArrayToString(dateTimes.Select(it => it != null ? ((DateTime)it).Ticks.ToString() : "").ToArray(), Consts.mDelimiterL1);
        }
        
        /// <summary>
        /// Caret position in Java plugin is counted without /r symbols (each counted as 0), all other symbols count as 1
        /// </summary>
        /// <param name="text"></param>
        /// <param name="javaCaretPosition"></param>
        /// <returns></returns>
        public static int ConvertFromCaretPositionJava(string text, int javaCaretPosition)
        {
            // It advances until javaCaretPosition non-'\r' characters are counted, or the end of
            // text is reached; position 0 stays 0. Example: "ab\r\nc" with 3 gives 4.
            var i = 0;
            var count = 0;
            while ((count < javaCaretPosition) && (i < text.Length))
            {
                count += text[i] != '\r' ? 1 : 0;
                i++;
            }

            return i;
        }

        /// <summary>
        /// Converts to Java plugin caret position: Caret position in Java plugin is counted in /r symbols (each counted as 0) but /n symbols now count as 1
        /// ex: hi\n\rTest
        /// javaCaretStart = 0; caretStart = 0;
        /// javaCaretEnd = 3; caretEnd = 4;
        /// </summary>
        /// <param name="text"></param>
        /// <param name="caretPosition"></param>
        /// <returns></returns>
        public static int ConvertToCaretPositionJava(string text, int caretPosition)
        {
            // caretPosition must be between 0 and text.Length, or Substring throws. Each '\r'
            // before the caret is subtracted. Example: "ab\r\nc" with 4 gives 3, the inverse of
            // the example above.
            return caretPosition - text.Substring(0, caretPosition).Where(it => it == '\r').Count();
        }

        /// <summary>
        /// URLs are delimited by "&lt;;&gt;"
        /// </summary>
        /// <param name="siteUrls"></param>
        /// <returns></returns>
        public static string ConvertFromSiteUrls(string[] siteUrls)
        {
            // Duplicate URLs are stored once.
            return ArrayToString(siteUrls.Distinct().ToArray(), Consts.mDelimiterL1);
        }

        public static string[] ConvertToSiteUrls(string propertyValueSiteUrls)
        {
            // An empty input yields one empty entry, not an empty array.
            return propertyValueSiteUrls.Split(new[] { Consts.mDelimiterL1 }, StringSplitOptions.None);
        }

        /// <summary>
        /// Input value is an XmlString with Xml namespaces defined in each detached xmlNode element.
        /// Explicitly define tmp namespace and add parent element
        /// </summary>
        /// <param name="xmlPersons"></param>
        /// <returns></returns>
        public static string[] ConvertXmlAccountsInfoToAccountIds(string xmlPersons)
        {
            var dom = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched.
            dom.XmlResolver = null;
            // The wrapper gives several sibling fragments a single root and declares the pc prefix
            // they use.
            dom.LoadXml("<tmp xmlns:pc=\"http://schemas.microsoft.com/office/infopath/2007/PartnerControls\">" + xmlPersons + "</tmp>");

            // Only direct children of each top-level node are checked, matched by the literal
            // qualified name "pc:AccountId". Nodes without one are skipped.
            return dom.ChildNodes[0].ChildNodes.Cast<XmlNode>()
                .Select(it => new { node = it, xmlNodeAccountId = it.ChildNodes.Cast<XmlNode>().Where(it2 => it2.Name == "pc:AccountId").FirstOrDefault() })
                .Where(e => e.xmlNodeAccountId != null)
                .Select(e => e.xmlNodeAccountId.InnerText)
                .ToArray();
        }

        #endregion
    }
}
