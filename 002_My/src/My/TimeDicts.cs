/*
 * Builds lookup tables that map culture-formatted display strings to numbers for months, hours and
 * minutes, each with a reverse table keyed by number. Every property getter calls RefreshTimeDicts
 * on first use, and later calls return the cached dictionaries until RefreshTimeDicts is called
 * again. Hour strings follow a 12- or 24-hour choice taken from the current SharePoint web's
 * regional settings or, when there is no request context, from the current user's registry
 * setting.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace My
{
    public static class TimeDicts
    {
        private static bool mTimesDictsInitiated;
        private static Dictionary<string, int> mMonths;
        private static Dictionary<int, string> mMonthsRev;
        private static Dictionary<string, int> mHours;
        private static Dictionary<int, string> mHoursRev;
        private static Dictionary<string, int> mMinutes;
        private static Dictionary<int, string> mMinutesRev;
        /// <summary>
        /// True when hours are formatted as 12-hour with an AM/PM designator.
        /// </summary>
        private static bool mHour12;

        public static Dictionary<string, int> Months
        {
            get
            {
                if (!mTimesDictsInitiated)
                {
                    RefreshTimeDicts();
                }
                return mMonths;
            }
        }

        public static Dictionary<int, string> MonthsRev
        {
            get
            {
                if (!mTimesDictsInitiated)
                {
                    RefreshTimeDicts();
                }
                return mMonthsRev;
            }
        }

        public static Dictionary<string, int> Hours
        {
            get
            {
                if (!mTimesDictsInitiated)
                {
                    RefreshTimeDicts();
                }
                return mHours;
            }
        }

        public static Dictionary<int, string> HoursRev
        {
            get
            {
                if (!mTimesDictsInitiated)
                {
                    RefreshTimeDicts();
                }
                return mHoursRev;
            }
        }

        public static Dictionary<string, int> Minutes
        {
            get
            {
                if (!mTimesDictsInitiated)
                {
                    RefreshTimeDicts();
                }
                return mMinutes;
            }
        }

        public static Dictionary<int, string> MinutesRev
        {
            get
            {
                if (!mTimesDictsInitiated)
                {
                    RefreshTimeDicts();
                }
                return mMinutesRev;
            }
        }

        public static void RefreshTimeDicts()
        {
            // mHour12 must be decided before the hour tables are built, because it selects their
            // format.
            if (SPContext.Current != null)
            {
                mHour12 = !SPContext.Current.Web.RegionalSettings.Time24;
            }
            else
            {
                try
                {
                    // A short time pattern containing lowercase "h" means 12-hour, and a missing
                    // value defaults to "h". Any failure, including a null subkey, falls back to
                    // 12-hour.
                    using (var baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentUser, Environment.MachineName))
                    using (var key = baseKey.OpenSubKey(@"Control Panel\International"))
                    {
                        mHour12 = key.GetValue("sShortTime", "h").ToString().Contains("h");
                    }
                }
                catch
                {
                    mHour12 = true;
                }
            }

            // Months 1 to 12 are keyed by the current culture's full month name, for example
            // "January" maps to 1 in an English culture.
            mMonths = new object[12].Select((it, ind) => ind).Select(ind => new { index = ind, month = ind + 1 }).Select(e => new { e.month, str = new DateTime(DateTime.Now.Year, e.month, 1, 0, 0, 0).ToString("MMMM"), }).ToDictionary(p => p.str, el => el.month);
            mMonthsRev = mMonths.ToDictionary(p => p.Value, el => el.Key);

            var hourIndexes = new object[24].Select((it2, ind2) => ind2);
            // In 12-hour mode hour 13 becomes "01 PM" and hour 1 becomes "01 AM". In 24-hour mode
            // hour 13 becomes "13".
            mHours = hourIndexes.Select(ind => new { hour = ind, str = new DateTime(DateTime.Now.Year, 1, 1, ind, 0, 0).ToString(mHour12 ? "hh tt" : "HH") }).ToDictionary(p => p.str, el => el.hour);
            mHoursRev = mHours.ToDictionary(p => p.Value, el => el.Key);

            // Keys run from "00" to "59".
            mMinutes = new object[60].Select((it2, ind2) => ind2).Select(ind => new { min = ind, str = new DateTime(DateTime.Now.Year, 1, 1, 0, ind, 0).ToString("mm"), }).ToDictionary(p => p.str, el => el.min);
            mMinutesRev = mMinutes.ToDictionary(p => p.Value, el => el.Key);

            // The flag is set last, so if any step above throws it stays false and the next getter
            // call retries.
            mTimesDictsInitiated = true;
        }

        public static string GetTimeString(int hour, int minute)
        {
            var now = DateTime.Now;
            // Only the time part matters here. "t" is the culture's short time pattern and ignores
            // mHour12. An hour outside 0–23 or a minute outside 0–59 throws
            // ArgumentOutOfRangeException.
            return new DateTime(now.Year, 1, 1, hour, minute, 0).ToString("t");
        }

        public static string GetDateString(DateTime dateTime)
        {
            return dateTime.ToString("d");
        }
    }
}
