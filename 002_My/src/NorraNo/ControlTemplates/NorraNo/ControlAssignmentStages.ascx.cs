/*
 * Lets a user build a list of assignments, each pairing a set of people with an assignment type,
 * and exposes them as ValuesGroup pairs. The host fills the type choices through ChoicesAssigments
 * and may then preload entries through AssigmentStageValues. The add and delete buttons edit the
 * list box. Each item's value holds the persons XML and the type value joined with mDelimiterL1,
 * and the getter parses these values back.
 */
using Microsoft.SharePoint.WebControls;
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using My;

namespace NorraNo.ControlTemplates.NorraNo
{
    public partial class ControlAssignmentStages : UserControlWithCheckRightsAndAdditionalProperties
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        public ValuesGroup<String, String>[] ChoicesAssigments
        {
            // Fills the drop-down only while it is empty, so setting it again, or setting it on a
            // postback that restored the items, adds no duplicates.
            set
            {
                if (cmbAssignmentType.Items.Count == 0)
                    cmbAssignmentType.Items.AddRange(value.Select(it => new ListItem() { Text = it.mVal1, Value = it.mVal2 }).ToArray());
            }
        }

        protected void btnAdd_Click(object sender, EventArgs e)
        {
            // Adds nothing while the people editor reports an error or while no type is selected.
            if (String.IsNullOrEmpty(crlPeopleEditor.ErrorMessage) && cmbAssignmentType.SelectedItem != null)
            {
                lstAssignments.Items.Add(GetListItemAssignment(Shared.ConvertAccountEntitiesToXmlAccountsInfo(crlPeopleEditor.ResolvedEntities.Cast<PickerEntity>().ToArray()), cmbAssignmentType.SelectedItem.Text, cmbAssignmentType.SelectedItem.Value));
            }
        }

        protected void btnDelete_Click(object sender, EventArgs e)
        {
            if (lstAssignments.SelectedItem != null)
                lstAssignments.Items.RemoveAt(lstAssignments.SelectedIndex);
        }

        public ValuesGroup<String, String>[] AssigmentStageValues
        {
            // Splits each item value on mDelimiterL1 and keeps only values that give exactly two
            // parts. For example, "X<;>2" yields mVal1 "X" and mVal2 "2", while persons XML
            // containing "<;>" makes its item drop out.
            get
            {
                return lstAssignments.Items.Cast<ListItem>().
                    Select(it => new { it, at = it.Value.Split(new string[] { Consts.mDelimiterL1 }, StringSplitOptions.None) })
                    .Where(e => e.at.Length == 2)
                    .Select(e => new { e, personsXml = e.at[0] })
                    .Select(e => new { e, assigmentType = e.e.at[1] })
                    .Select(e => new ValuesGroup<String, String>()
                    {
                        mVal1 = e.e.personsXml,
                        mVal2 = e.assigmentType
                    }
                    ).ToArray();
            }

            set
            {
                // Appends without clearing the list. Each type value is matched to its drop-down
                // text, so ChoicesAssigments must be set first; otherwise the display name is null
                // and the item text begins with ": ".
                lstAssignments.Items.AddRange(value.Select(it => new { it, assignmentTypeDisplayName = cmbAssignmentType.Items.Cast<ListItem>().Where(it2 => it2.Value == it.mVal2).Select(it2 => it2.Text).FirstOrDefault() })
                    .Select(e => GetListItemAssignment(e.it.mVal1, e.assignmentTypeDisplayName, e.it.mVal2)).ToArray());
            }
        }

        /// <summary>
        /// The Text is only for display, while the Value carries the data that the
        /// AssigmentStageValues getter parses.
        /// </summary>
        private ListItem GetListItemAssignment(String personsXml, String assignmentTypeDisplayName, String assignmentTypeValue)
        {
            String personsDisplayNames = Shared.ArrayToString(Shared.ConvertXmlAccountsInfoToAccountIds(personsXml), "; ");

            return new ListItem()
            {
                Text = assignmentTypeDisplayName + ": " + personsDisplayNames,
                Value = personsXml + Consts.mDelimiterL1 + assignmentTypeValue
            };
        }
    }
}
