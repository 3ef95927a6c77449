/*
 * Lets a user pick a moment with a date box and month, day, hour and minute drop-downs, any of
 * which can be hidden. The lists are filled once, by OnInit or by the SelectedDate setter,
 * whichever runs first, so a value can be set before init. Reading SelectedDate combines the
 * visible parts, takes the rest from the chosen date or today, zeroes hidden hours and minutes and
 * clamps the day to the month's length. CheckValues separately reports a day the chosen month
 * never has, writing the message to the label.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using My;

namespace NorraNo.ControlTemplates.NorraNo
{
    /// <summary>
    /// Picks a moment from a date box and month, day, hour and minute lists; the visibility flags
    /// show only the parts a periodicity needs, and hidden parts take today's values or zero.
    /// </summary>
    public partial class ControlDateTime : UserControl
    {
        protected DateTimeControl crlDate;
        protected DropDownList cmbMonth;
        protected DropDownList cmbDay;
        protected DropDownList cmbHour;
        protected DropDownList cmbMinute;
        protected Label lblError;

        private const string mLastDayValue = "0";

        private void EnsureItems()
        {
            // A filled hour list means all four lists were filled together; without this guard,
            // the setter and OnInit would each add every item again.
            if (cmbHour.Items.Count > 0)
                return;
            cmbMonth.Items.AddRange(TimeDicts.Months.Select(p => new ListItem(p.Key, p.Value.ToString())).ToArray());
            // Days 1 to 31 come first, then Last day, whose value 0 no real day uses.
            cmbDay.Items.AddRange(Enumerable.Range(1, 31).Select(d => new ListItem(d.ToString(), d.ToString())).Concat(new[] { new ListItem("Last day", mLastDayValue) }).ToArray());
            cmbHour.Items.AddRange(TimeDicts.Hours.Select(p => new ListItem(p.Key, p.Value.ToString())).ToArray());
            cmbMinute.Items.AddRange(TimeDicts.Minutes.Select(p => new ListItem(p.Key, p.Value.ToString())).ToArray());
        }

        protected override void OnInit(EventArgs e)
        {
            EnsureItems();
            base.OnInit(e);
        }

        public bool DateVisible { get { return crlDate.Visible; } set { crlDate.Visible = value; } }
        public bool MonthVisible { get { return cmbMonth.Visible; } set { cmbMonth.Visible = value; } }
        public bool DaysVisible { get { return cmbDay.Visible; } set { cmbDay.Visible = value; } }
        public bool HoursVisible { get { return cmbHour.Visible; } set { cmbHour.Visible = value; } }
        public bool MinutesVisible { get { return cmbMinute.Visible; } set { cmbMinute.Visible = value; } }

        public bool IsLastDaySelected
        {
            get { return DaysVisible && cmbDay.SelectedValue == mLastDayValue; }
        }

        private int SelectedDay
        {
            // Last day stands for 31, which the clamp in SelectedDate cuts to the month's final
            // day.
            get { return IsLastDaySelected ? 31 : int.Parse(cmbDay.SelectedValue); }
        }

        public DateTime SelectedDate
        {
            get
            {
                DateTime date = DateVisible ? crlDate.SelectedDate.Date : DateTime.Today;
                int month = MonthVisible ? int.Parse(cmbMonth.SelectedValue) : date.Month;
                // The year and month set the clamp: day 31 in February 2023 gives Math.Min(31, 28)
                // = 28, and day 31 in April gives 30.
                int day = DaysVisible ? Math.Min(SelectedDay, DateTime.DaysInMonth(date.Year, month)) : date.Day;
                return new DateTime(date.Year, month, day, HoursVisible ? int.Parse(cmbHour.SelectedValue) : 0, MinutesVisible ? int.Parse(cmbMinute.SelectedValue) : 0, 0);
            }
            set
            {
                EnsureItems();
                crlDate.SelectedDate = value.Date;
                cmbMonth.SelectedValue = value.Month.ToString();
                cmbDay.SelectedValue = value.Day.ToString();
                cmbHour.SelectedValue = value.Hour.ToString();
                cmbMinute.SelectedValue = value.Minute.ToString();
            }
        }

        /// <summary>
        /// Refuses a day that the chosen month never has, such as 30 February; the last-day choice
        /// always passes.
        /// </summary>
        public bool CheckValues()
        {
            // Only checked when both month and day are shown. Year 2000 is a leap year, so 29
            // February passes here and is clamped to 28 by SelectedDate in other years.
            bool isValid = !(MonthVisible && DaysVisible) || IsLastDaySelected || SelectedDay <= DateTime.DaysInMonth(2000, int.Parse(cmbMonth.SelectedValue));
            lblError.Text = isValid ? "" : "The month has no such day.";
            return isValid;
        }
    }
}
