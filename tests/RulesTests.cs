/*
 * Pins down the string encodings a task item uses for schedule times, item selection, progress
 * info and last runs. It checks round trips, and that damaged input reads as null instead of
 * throwing. It also covers the month and year span helpers, caret and block-splitting edge cases,
 * and the TryParse extension over several types. The parser tests need no farm.
 * RunStatusRulesTests loads a farm and checks how run statuses follow the number of schedule
 * times.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using My;
using Xunit;

// The string forms in which a task item keeps its schedule, selected items, progress and runs, and
// Shared.TryParse, which reads the stored values back.
public class RulesTests
{
    /// <summary>
    /// A fixed instant with non-zero seconds. Round trips must return it exactly.
    /// </summary>
    static readonly DateTime At = new DateTime(2024, 1, 31, 9, 30, 15);

    [Fact]
    public void ScheduleTimesRoundTripWithTheirLastDayFlags()
    {
        // Two entries: the first flagged as last day, the second not.
        string stored = Shared.ConvertToScheduleDateTimes(new[] { Shared.ConvertToDateScheduleString(At, true), Shared.ConvertToDateScheduleString(At.AddHours(5), false) });

        var times = Shared.ConvertFromScheduleDateTimes(stored).Select(s => { Shared.ConvertFromDateScheduleString(s, out DateTime? d, out bool? last); return (d, last); });

        Assert.Equal(new (DateTime?, bool?)[] { (At, true), (At.AddHours(5), false) }, times);
    }

    [Fact]
    public void EmptyOrDamagedScheduleEntriesReadAsNoTime()
    {
        // Cases: empty, a value with no flag, a non-numeric time, a flag that is not a boolean
        // word, and three parts instead of two. Each must give null for both outputs.
        foreach (string entry in new[] { "", "638400000000000000", "x<;;>True", "638400000000000000<;;>yes", "1<;;>True<;;>False" })
        {
            Shared.ConvertFromDateScheduleString(entry, out DateTime? d, out bool? last);
            Assert.Equal((null, null), (d, last));
        }
    }

    [Fact]
    public void SelectedItemsRoundTripWithAQueryHoldingTheSeparator()
    {
        // The query holds the <;> separator itself, so the encoding must not split inside it.
        const string query = "<Where><Eq><FieldRef Name='Title' /><Value Type='Text'>a<;>b</Value></Eq></Where>";

        Shared.ConvertToSelectedItems(Shared.ConvertFromSelectedItems(ListItemsType.CamlQuery, "7", query), out ListItemsType? type, out string item, out string caml);
        Assert.Equal((ListItemsType.CamlQuery, "7", query), (type.Value, item, caml));

        // A null item and a null query come back as empty strings.
        Shared.ConvertToSelectedItems(Shared.ConvertFromSelectedItems(ListItemsType.All, null, null), out type, out item, out caml);
        Assert.Equal((ListItemsType.All, "", ""), (type.Value, item, caml));
    }

    [Fact]
    public void SelectedItemsWithoutThreePartsOrAKnownTypeHaveNoType()
    {
        // Two parts instead of three, so all outputs are null.
        Shared.ConvertToSelectedItems("All<;>7", out ListItemsType? type, out string item, out string caml);
        Assert.Equal((null, null, null), (type, item, caml));

        // Three parts with a numeric type. Enums parse only by exact name, so the type is null
        // while the item and query still come back.
        Shared.ConvertToSelectedItems("1<;>7<;>", out type, out item, out caml);
        Assert.Equal((null, "7", ""), (type, item, caml));
    }

    [Fact]
    public void InProgressInfoNeedsBothIndexes()
    {
        Shared.ConvertFromWorkflowInProgressInfo(Shared.ConvertToWorkflowInProgressInfo(2, 0), out int? step, out int? slot);
        Assert.Equal((2, 0), (step.Value, slot.Value));

        // Empty text, one part, a non-number and three parts all give null for both indexes.
        foreach (string info in new[] { "", "2", "2<;>x", "1<;>2<;>3" })
        {
            Shared.ConvertFromWorkflowInProgressInfo(info, out step, out slot);
            Assert.Equal((null, null), (step, slot));
        }
    }

    [Fact]
    public void LastRunsKeepTheirSlotsWithEmptyOnesAsNull()
    {
        var runs = new DateTime?[] { At, null, At.AddDays(1) };

        Assert.Equal(runs, Shared.ConvertFromDateTimesLastRun(Shared.ConvertToDateTimesLastRun(runs)));
        // An unreadable slot becomes null, while a number is read as ticks: "5" gives new
        // DateTime(5).
        Assert.Equal(new DateTime?[] { null, new DateTime(5) }, Shared.ConvertFromDateTimesLastRun("x<;>5"));
    }

    [Fact]
    public void MonthAndYearSpansCountFromTheStartDay()
    {
        // From the 31st to the 30th two months later is one month, because the start day has not
        // come round again. A 29th to the 28th four years later, at noon, is likewise 3 years.
        Assert.Equal(1, Shared.TimeSpanMonth(new DateTime(2024, 1, 31), new DateTime(2024, 3, 30)));
        Assert.Equal(3, Shared.TimeSpanYear(new DateTime(2024, 2, 29), new DateTime(2028, 2, 28, 12, 0, 0)));
    }

    [Fact]
    public void CaretAtTheStartAndBlocksOfNoSizeHoldAtTheirEdges()
    {
        // Position 0 maps to 0 both in text containing a CRLF and in empty text.
        Assert.Equal(new[] { 0, 0 }, new[] { "ab\r\nc", "" }.Select(text => Shared.ConvertFromCaretPositionJava(text, 0)));
        // Block size 0: empty input gives no blocks, and non-empty input gives one block holding
        // everything.
        Assert.Empty(Shared.SplitElements(new int[0], 0));
        Assert.Equal(new[] { new[] { 1, 2, 3 } }, Shared.SplitElements(new[] { 1, 2, 3 }, 0));
    }

    [Fact]
    public void TryParseNumbersInAnyCultureHexAndGroupSeparators()
    {
        Assert.Equal((int?)-12, "-12".TryParse<int>());
        // A 0x prefix is read as hex; bare hex digits are not.
        Assert.Equal((int?)31, "0x1F".TryParse<int>());
        Assert.Null("1F".TryParse<int>());
        Assert.Equal((long?)5000000000, "5000000000".TryParse<long>());
        Assert.Null("5000000000".TryParse<int>());
        // Dot or comma grouping both read as 1234567.5. A lone comma, as in "1,5", is a decimal
        // point.
        Assert.Equal(new double?[] { 1234567.5, 1234567.5, 1.5, null }, new[] { "1.234.567,5", "1,234,567.5", "1,5", "x" }.Select(s => s.TryParse<double>()));
        Assert.Equal((decimal?)0.25m, "0,25".TryParse<decimal>());
        Assert.Null(((string)null).TryParse<int>());
    }

    [Fact]
    public void TryParseBooleansFromNumbersOrWordsAndEnumsByExactName()
    {
        // Numbers map zero to false and any other value, negatives included, to true. Words are
        // True or False in any case, so "yes" is null.
        Assert.Equal(new bool?[] { false, true, true, false, null }, new[] { "0", "-3", "True", "false", "yes" }.Select(s => s.TryParse<bool>()));
        // Enums need the exact, case-sensitive name; numeric text is rejected.
        Assert.Equal(new LogEvent?[] { LogEvent.Completed, null, null }, new[] { "Completed", "completed", "3" }.Select(s => s.TryParse<LogEvent>()));
    }

    [Fact]
    public void TryParseGuidsTicksVersionsAndUnsupportedTypes()
    {
        Guid id = Guid.NewGuid();
        Assert.Equal(id, id.ToString("B").TryParse<Guid>());
        Assert.Null("not a guid".TryParse<Guid>());
        // A tick count parses to a DateTime; malformed date text gives null.
        Assert.Equal(new DateTime(At.Ticks), At.Ticks.ToString().TryParse<DateTime>());
        Assert.Null("31.02.2024 x".TryParse<DateTime>());
        Assert.Equal(new Version(1, 5, 781, 793), Shared.TryParseClass<Version>("1.5.781.793"));
        Assert.Null(Shared.TryParseClass<Version>(""));
        // Types with no parser throw NotSupportedException instead of returning null.
        Assert.Throws<NotSupportedException>(() => "a".TryParse<char>());
        Assert.Throws<NotSupportedException>(() => Shared.TryParseClass<string>("a"));
    }
}

// A task item's run statuses, one per schedule time, kept in the item (a farm file: global state).
[Collection("mlstadm")]
public class RunStatusRulesTests : FarmTest
{
    /// <summary>
    /// count schedule times, one per hour from midnight on one day, none flagged as last day.
    /// </summary>
    static string Schedule(int count) => Shared.ConvertToScheduleDateTimes(Enumerable.Range(0, count).Select(i => Shared.ConvertToDateScheduleString(new DateTime(2024, 1, 1, i, 0, 0), false)).ToArray());

    [Fact]
    public void RunStatusesFollowTheScheduleTimesAndResetWhenTheirCountChanges()
    {
        UseFarm($@"<Farm><Server name=""localhost"" services=""Web Timer"" /><WebApplication url=""http://127.0.0.1:8080""><Site id=""{Guid.NewGuid()}"" url=""/"">
  <Web id=""{Guid.NewGuid()}"" url=""/"" title=""Root""><List title=""Tasks""><Field name=""triggersList"" type=""Note"" /><Field name=""runStatusesWithTimes"" type=""Note"" />
  <Field name=""runStatusLinkToLog"" type=""URL"" /><Item Title=""t"" /></List></Web></Site></WebApplication></Farm>");
        SPWeb web = new SPSite("http://127.0.0.1:8080").RootWeb;
        SPListItem task = web.Lists.TryGetList("Tasks").Items.Cast<SPListItem>().Single();
        Threading.List.ItemUpdate(ref task, new ValuesGroup<string, object> { mVal1 = "triggersList", mVal2 = Schedule(2) });
        // Two schedule times give two statuses, both unset.
        Assert.Equal(new LogEvent?[2], Shared.GetRunStatusesWithTimes(task).Select(s => s.mVal1));

        // Slot 1 is written first and slot 0 last. The expected last status and link text are slot
        // 0's.
        Shared.SetRunStatusWithTime(web, ListsLevel.Site, ref task, 1, LogEvent.Error, "failed");
        Shared.SetRunStatusWithTime(web, ListsLevel.Site, ref task, 0, LogEvent.Completed, "done");

        Assert.Equal(new LogEvent?[] { LogEvent.Completed, LogEvent.Error }, Shared.GetRunStatusesWithTimes(task).Select(s => s.mVal1));
        Assert.Equal(LogEvent.Completed, Shared.GetRunStatusLast(task));
        Assert.Equal("done", new SPFieldUrlValue((string)task["runStatusLinkToLog"]).Description);
        Threading.List.ItemUpdate(ref task, new ValuesGroup<string, object> { mVal1 = "triggersList", mVal2 = Schedule(3) });
        // Changing the schedule to three times resets every status to unset.
        Assert.Equal(new LogEvent?[3], Shared.GetRunStatusesWithTimes(task).Select(s => s.mVal1));
    }
}
