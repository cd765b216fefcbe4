/*
 * Tests UpdateItemVM's importance and date sort orders, its selection rules and its Date text. Row
 * wraps a bare Update that is applicable and has a size, so each fact varies only the field under
 * test. The Date fact builds its expected text with the current UI culture's short date format.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Xunit;

namespace MitaLia.Tests
{
    // The Date text reads SharedCommon.Locale.
    [Collection("Static state")]
    public class UpdateItemVMTests
    {
        static UpdateItemVM Row(string title, ActionImportanceEnum importance = ActionImportanceEnum.Recommended, DateTime? changed = null, DateTime? detected = null)
        {
            return new UpdateItemVM(new Update { Symptom = title, ActionImportance = importance, SPSize = "2048", IsApplicable = true, StatusChangeDate = changed, DetectedDate = detected });
        }

        [Fact]
        public void UpdatesListCriticalThenRecommendedThenOptionalByTitle()
        {
            var list = new ObservableCollection<UpdateItemVM>
            {
                Row("A", ActionImportanceEnum.Optional), Row("B"), Row("Z", ActionImportanceEnum.Critical),
                Row("C", ActionImportanceEnum.Critical), Row("A"),
            };
            // Importance comes first and title second: Critical C and Z, then Recommended A and B,
            // then Optional A. The two A rows end up far apart.
            list.Sort(UpdateItemVM.SortByImportance);
            Assert.Equal(new[] { "C", "Z", "A", "B", "A" }, list.Select(o => o.Title));
            Assert.Equal(new ActionImportanceEnum?[] { ActionImportanceEnum.Critical, ActionImportanceEnum.Critical, ActionImportanceEnum.Recommended, ActionImportanceEnum.Recommended, ActionImportanceEnum.Optional },
                list.Select(o => o.ActionItemImportance));

            // A catalog importance outside the three levels comes last, by title.
            var odd = new ObservableCollection<UpdateItemVM>
            {
                Row("Y", (ActionImportanceEnum)2), Row("O", ActionImportanceEnum.Optional), Row("X", (ActionImportanceEnum)2),
                Row("C", ActionImportanceEnum.Critical), Row("W", (ActionImportanceEnum)2),
            };
            odd.Sort(UpdateItemVM.SortByImportance);
            Assert.Equal(new[] { "C", "O", "W", "X", "Y" }, odd.Select(o => o.Title));
        }

        [Fact]
        public void HistoryListsNewestFirstByChangeOrDetectedDate()
        {
            var list = new ObservableCollection<UpdateItemVM>
            {
                Row("old", changed: new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc)),
                Row("detected only", detected: new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc)),
                Row("new", changed: new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), detected: new DateTime(2023, 1, 1, 0, 0, 0, DateTimeKind.Utc)),
                Row("b same day", changed: new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc)),
                Row("a same day", changed: new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc)),
            };
            // The key is StatusChangeDate, or DetectedDate when no change date is set. new has the
            // latest change date, and its older detected date does not count. The two same-day
            // rows fall back to title, so a comes before b.
            list.Sort(UpdateItemVM.SortByDate);
            Assert.Equal(new[] { "new", "detected only", "a same day", "b same day", "old" }, list.Select(o => o.Title));
        }

        [Fact]
        public void RowThatIsNotApplicableCannotStaySelected()
        {
            var row = Row("x");
            // An applicable row with no skip or postponement can be selected.
            row.IsSelected = true;
            Assert.True(row.EnableSelect);
            // History rows without a size are marked so by UpdatesMain.
            row.IsApplicable = false;
            // Clearing IsApplicable also clears the selection. Setting it back later does not
            // restore the selection.
            Assert.False(row.IsSelected);
            Assert.False(row.EnableSelect);
            row.IsApplicable = true;
            Assert.False(row.IsSelected);

            var skipped = new UpdateItemVM(new Update { Symptom = "s", IsApplicable = true, Result = IssueResult.Skipped });
            skipped.IsSelected = true;
            // A Skipped result refuses selection, so setting IsSelected has no effect.
            Assert.False(skipped.IsSelected);
            Assert.False(skipped.EnableSelect);

            var postponed = new UpdateItemVM(new Update { Symptom = "p", IsApplicable = true, PostponeStatus = IssueResult.Postpone1Week });
            // A postponed row cannot be selected either.
            Assert.False(postponed.EnableSelect);
        }

        [Fact]
        public void PostponedRowNamesTheDayItComesBack()
        {
            // Set as PostponeUpdates sets it: result and status, stamped in UTC.
            DateTime changed = new DateTime(2024, 1, 31, 12, 0, 0, DateTimeKind.Local).ToUniversalTime();
            Func<IssueResult, string> date = r => new UpdateItemVM(new Update { Symptom = "p", IsApplicable = true, Result = r, PostponeStatus = r, StatusChangeDate = changed }).Date;

            // Local noon on 31 January keeps the day unchanged through the UTC round trip. One day
            // later gives 1 February and one week gives 7 February. One month is clamped to 29
            // February in the leap year 2024.
            Assert.Equal("Postponed until " + new DateTime(2024, 2, 1).ToString("d", CultureInfo.CurrentUICulture), date(IssueResult.Postpone1Day));
            Assert.Equal("Postponed until " + new DateTime(2024, 2, 7).ToString("d", CultureInfo.CurrentUICulture), date(IssueResult.Postpone1Week));
            Assert.Equal("Postponed until " + new DateTime(2024, 2, 29).ToString("d", CultureInfo.CurrentUICulture), date(IssueResult.Postpone1Month));
            // A row with no outcome has no date text.
            Assert.Equal("", Row("new").Date);
        }
    }
}
