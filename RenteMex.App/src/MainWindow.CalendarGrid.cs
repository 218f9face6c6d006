/*
 * Draws the week, work-week and day views as an hour canvas with a matching header grid, and
 * handles navigation, taps and event menus for the calendar page. TimedGridDays picks the visible
 * days, and the header, hour grid and tap handler all divide their width by that count.
 * PaintHourHeaders builds the day-header grid and keeps it in _timedHeaderGrid. PaintHourGrid then
 * adds the all-day rows to that grid, so it has to run after the headers are painted. Timed
 * occurrences are grouped by start date, split into overlap lanes by LayoutOverlapColumns and
 * placed as chips through TimedGridLayout.At.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RenteMex.Calendar;
using RenteMex.Session;
using RenteMex.Vault;
using Windows.UI;

namespace RenteMex.App;

public sealed partial class MainWindow
{
    // Canvas layout for the timed-event grid: one full-day column per
    // visible day, hours down.
    private List<DateTime> TimedGridDays()
    {
        // The day view shows only the anchor's date. Any view name other than "day" or "workweek"
        // gets seven days from the start of the week.
        if (_calendarView == "day") return new List<DateTime> { _calendarAnchor.Date };
        var start = CalendarMath.StartOfWeek(_calendarAnchor);
        // The work week begins one day after the week start and runs five days.
        if (_calendarView == "workweek") start = start.AddDays(1); // Mon-Fri
        return Enumerable.Range(0, _calendarView == "workweek" ? 5 : 7)
            .Select(i => start.AddDays(i)).ToList();
    }

    // Day headers for the shared grid: a Grid with the same columns as
    // the hour canvas (gutter + one per day), so they line up exactly.
    private void PaintHourHeaders()
    {
        var area = AllDayArea;
        if (area is null) return;
        var days = TimedGridDays();
        var grid = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(255, 238, 242, 241)),
        };
        // Row 0 holds the day names; PaintHourGrid adds the all-day rows below it.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The fixed gutter column matches the hour-label gutter on the canvas, so each star column
        // sits above its day column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CalGutter) });
        for (int i = 0; i < days.Count; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < days.Count; i++)
        {
            var day = days[i];
            var today = day == DateTime.Today;
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            panel.Children.Add(new TextBlock
            {
                Text = day.ToString("ddd"),
                FontSize = 11,
                Foreground = new SolidColorBrush(today ? Color.FromArgb(255, 10, 111, 80) : Color.FromArgb(255, 74, 87, 82)),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            var number = new TextBlock
            {
                Text = day.Day.ToString(),
                FontSize = today ? 14 : 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Today's number is drawn in white on a round badge in the now-line colour. Other days
            // reset the number to dark text at size 15 instead.
            if (today)
            {
                panel.Children.Add(new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                    Background = NowLineBrush,
                    Child = number,
                    Margin = new Thickness(0, 2, 0, 3),
                });
            }
            else
            {
                number.FontSize = 15;
                number.Foreground = new SolidColorBrush(Color.FromArgb(255, 26, 26, 26));
                panel.Children.Add(number);
            }
            Grid.SetColumn(panel, i + 1);
            grid.Children.Add(panel);
        }
        // The old header is removed before the new grid is stored, so _timedHeaderGrid always
        // refers to the grid that is on screen.
        area.Children.Clear();
        _timedHeaderGrid = grid;
        area.Children.Add(grid);
    }

    // Real hour grid: 24 hour rows; timed events as positioned chips per
    // day column with overlaps side by side (Google-calendar layout).
    // All-day events show in a row at the top.
    private void PaintHourGrid(IEnumerable<CalendarEvent> events)
    {
        var canvas = HourCanvas;
        if (canvas is null) return;
        canvas.Children.Clear();
        var days = TimedGridDays();
        // If the scroller has no width yet, or less than 40 px per day, the canvas falls back to
        // 400 px per day. For example, 7 days with an unmeasured scroller gives CalGutter + 2800.
        double width = HourScroller?.ActualWidth ?? 0;
        if (width < CalGutter + days.Count * 40) width = CalGutter + days.Count * 400;
        canvas.Width = width;
        double colW = (width - CalGutter) / days.Count;

        // Hour lines + labels.
        for (int h = 0; h <= CalHours; h++)
        {
            double y = h * CalHour;
            // Hour 0 gets no rule because it is the canvas's top edge. Labels are drawn only for
            // hours inside the grid, not at its top or bottom edge.
            if (h > 0) canvas.Children.Add(HourRule(y));
            if (h > 0 && h < CalHours)
            {
                var label = new TextBlock
                {
                    Text = new DateTime(2000, 1, 1, h, 0, 0).ToString("%h"),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 74, 87, 82)),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -6, 8, 0),
                };
                // A NaN height lets the label size to its text. The label's -6 top margin centres
                // it roughly on the rule.
                canvas.Children.Add(TimedGridLayout.At(label, 0, y, CalGutter, double.NaN));
            }
        }
        // Column dividers.
        for (int d = 1; d < days.Count; d++)
        {
            var rule = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 238, 242, 241)),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Width = 1,
                IsHitTestVisible = false,
            };
            canvas.Children.Add(TimedGridLayout.At(rule, CalGutter + d * colW, 0, 1, CalHours * CalHour));
        }

        var first = days[0];
        // The range ends at midnight after the last visible day, so events on that day are
        // included.
        var end = days[^1].AddDays(1);
        var hits = CalendarMath.OccurrencesBetween(events, first, end);
        var allDay = hits.Where(h => h.Event.AllDay).OrderBy(h => h.Start).ToList();
        // The all-day block lives in the header grid, so it is drawn only when PaintHourHeaders
        // has already built that grid.
        if (_timedHeaderGrid is not null)
        {
            // Drop the previous all-day block (rows/chips) and re-render.
            foreach (var old in _timedHeaderGrid.Children.OfType<FrameworkElement>()
                         .Where(b => Equals(b.Tag, "allday")).ToList())
                _timedHeaderGrid.Children.Remove(old);
            // Only row 0, the day-name row, survives. This stops all-day rows from piling up
            // across repaints.
            while (_timedHeaderGrid.RowDefinitions.Count > 1)
                _timedHeaderGrid.RowDefinitions.RemoveAt(_timedHeaderGrid.RowDefinitions.Count - 1);
            // Each all-day occurrence gets its own 22 px row. At least one row is kept, so the
            // "ALL DAY" label shows even when there are none.
            int allDayRows = Math.Max(1, allDay.Count);
            for (int i = 0; i < allDayRows; i++)
                _timedHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            var allDayLabel = new TextBlock
            {
                Text = "ALL DAY", FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 74, 87, 82)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 4, 0),
                Tag = "allday",
            };
            Grid.SetRow(allDayLabel, 1);
            Grid.SetRowSpan(allDayLabel, allDayRows);
            _timedHeaderGrid.Children.Add(allDayLabel);
            for (int idx = 0; idx < allDay.Count; idx++)
            {
                var occ = allDay[idx];
                // An event that reaches past the visible days is clipped to the columns it covers.
                // Its row index still follows its position in the sorted list.
                var (_, i, span) = AllDayColumns(days, occ);
                if (i < 0) continue; // no overlap with the visible range
                var chip = ChipBorder(CalendarCell.BrushForEvent(occ.Event.Color), occ.Event.Title, occ);
                chip.Tag = "allday";
                chip.Height = 18;
                chip.Margin = new Thickness(1, 2, 1, 2);
                Grid.SetRow(chip, idx + 1);
                Grid.SetColumn(chip, i + 1);
                Grid.SetColumnSpan(chip, span);
                _timedHeaderGrid.Children.Add(chip);
            }
        }

        // Each occurrence is grouped by its start date only. An event that crosses midnight is
        // drawn in its start day's column and cut off at the bottom of the grid.
        foreach (var group in TimedHits(hits).GroupBy(h => h.Start.Date))
        {
            int colIndex = days.FindIndex(d => d.Date == group.Key);
            if (colIndex < 0) continue;
            var dayEvents = group.OrderBy(x => x.Start).ToList();
            // Compute overlap columns across the whole day: a cluster of
            // mutually-overlapping events splits the day's width.
            var lanes = LayoutOverlapColumns(dayEvents);
            foreach (var occ in dayEvents)
            {
                var (lane, laneCount) = lanes[occ];
                // Minutes from midnight scale to pixels, e.g. 09:30 with CalHour 84 gives 570 * 84
                // / 60 = 798.
                double top = (occ.Start - group.Key).TotalMinutes * CalHour / 60d;
                // The bottom is capped at the grid height. A zero-length or inverted span still
                // gets an 18 px chip.
                double bottom = Math.Min((occ.End - group.Key).TotalMinutes * CalHour / 60d, CalHours * CalHour);
                if (bottom <= top) bottom = top + 18;
                double w = colW / laneCount;
                var chip = ChipBorder(CalendarCell.BrushForEvent(occ.Event.Color),
                    $"{occ.Start:t}  {occ.Event.Title}", occ);
                // Each lane is colW / laneCount wide. The 2 px inset and the -4 on the width leave
                // a gap between chips side by side, and the minimum width is 12 px.
                double x = CalGutter + colIndex * colW + lane * w + 2;
                TimedGridLayout.At(chip, x, top, Math.Max(12, w - 4), Math.Max(18, bottom - top - 2));
                // Z-index 10 keeps chips above the hour rules and column dividers added earlier.
                Canvas.SetZIndex(chip, 10);
                canvas.Children.Add(chip);
            }
        }

        // Current-time line on today's column, like every calendar.
        int todayIndex = days.IndexOf(DateTime.Today);
        if (todayIndex >= 0)
        {
            var now = DateTime.Now;
            double y = (now.Hour * 60 + now.Minute) * CalHour / 60d;
            var nowLine = new Border
            {
                Background = NowLineBrush,
                Height = 2,
                CornerRadius = new CornerRadius(1),
                IsHitTestVisible = false,
            };
            canvas.Children.Add(TimedGridLayout.At(nowLine, CalGutter + todayIndex * colW, y - 1, colW, 2));
            var nowDot = new Ellipse { Width = 8, Height = 8, Fill = NowLineBrush, IsHitTestVisible = false };
            canvas.Children.Add(TimedGridLayout.At(nowDot, CalGutter + todayIndex * colW - 3, y - 4, 8, 8));
            // UpdateLayout runs first so the scroller knows the canvas extent before scrolling.
            // The view then scrolls so the now line sits about 40% down the viewport.
            canvas.UpdateLayout();
            HourScroller?.ChangeView(null, Math.Max(0, y - (HourScroller?.ViewportHeight ?? 600) * 0.4), null, disableAnimation: true);
        }
    }

    // Column range the event spans within the visible day set. Returns
    // (unused, start column, column span).
    private static (int, int, int) AllDayColumns(List<DateTime> days, CalendarOccurrence occ)
    {
        // A day column overlaps the event when the event starts before the next midnight and ends
        // after this midnight, so the end is exclusive. For example, with days Sun..Sat, an event
        // from Tue 00:00 to Thu 00:00 gives hit 2, last 3 and span 2.
        int hit = -1, last = -1;
        for (int i = 0; i < days.Count; i++)
        {
            var day = days[i].Date;
            var next = day.AddDays(1);
            if (occ.Start >= next || occ.End <= day) continue;
            if (hit < 0) hit = i;
            last = i;
        }
        // No overlap: callers must skip drawing.
        return hit < 0 ? (0, -1, 1) : (0, hit, Math.Max(1, last - hit + 1));
    }

    /// <summary>
    /// Yields the non-all-day occurrences lazily, keeping their input order.
    /// </summary>
    private static IEnumerable<CalendarOccurrence> TimedHits(IEnumerable<CalendarOccurrence> hits)
    {
        foreach (var h in hits) if (!h.Event.AllDay) yield return h;
    }

    private Border HourRule(double y)
    {
        var rule = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 232, 240, 235)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Height = 1,
            IsHitTestVisible = false,
        };
        // The rule spans from the gutter to the canvas width, so it depends on canvas.Width having
        // been set first in PaintHourGrid.
        return TimedGridLayout.At(rule, CalGutter, y - 0.5, HourCanvas.Width - CalGutter, 1);
    }

    private async void OnHourSpaceTapped(object sender, TappedRoutedEventArgs e)
    {
        var canvas = HourCanvas;
        if (canvas is null) return;
        var p = e.GetPosition(canvas);
        var days = TimedGridDays();
        if (days.Count == 0) return;
        // The column width is computed the same way as in PaintHourGrid, including the 400
        // px-per-day fallback, so a tap lands in the column that was drawn.
        double colW = ((canvas.ActualWidth < CalGutter + days.Count * 40 ? CalGutter + days.Count * 400 : canvas.ActualWidth) - CalGutter) / days.Count;
        // A tap in the gutter counts as the first day.
        int col = p.X <= CalGutter ? 0 : Math.Clamp((int)((p.X - CalGutter) / colW), 0, days.Count - 1);
        // The tap's Y is turned into minutes and rounded down to a quarter hour, clamped so the
        // start is at least 15 minutes before the grid's end. For example, with CalHour 84, y=820
        // gives 585.7 minutes, which becomes 585, so the event starts at 09:45.
        var t = TimeSpan.FromMinutes(Math.Floor(Math.Clamp(p.Y / CalHour * 60, 0, CalHours * 60 - 15) / 15) * 15);
        await QuickAddEvent(days[col].Add(t));
    }

    // Side-by-side columns for overlapping events (Google-calendar lanes).
    private static Dictionary<CalendarOccurrence, (int lane, int lanes)> LayoutOverlapColumns(
        List<CalendarOccurrence> occs)
    {
        // Occurrences are swept in start order. A cluster is a run of occurrences connected by
        // overlaps, and all of them share one lane count. A new cluster begins when an occurrence
        // starts at or after the latest end seen so far.
        var result = new Dictionary<CalendarOccurrence, (int, int)>();
        var cluster = new List<CalendarOccurrence>();
        DateTime clusterEnd = DateTime.MinValue;
        var lanes = new List<List<CalendarOccurrence>>();
        // Writes each cluster member's lane index and the cluster's lane count, then resets for
        // the next cluster.
        void Flush()
        {
            foreach (var o in cluster)
                result[o] = (lanes.FindIndex(lane => lane.Contains(o)), Math.Max(1, lanes.Count));
            cluster.Clear(); clusterEnd = DateTime.MinValue; lanes.Clear();
        }
        foreach (var cur in occs.OrderBy(o => o.Start))
        {
            if (cluster.Count > 0 && cur.Start >= clusterEnd) Flush();
            bool placed = false;
            foreach (var lane in lanes)
            {
                // An occurrence reuses the first lane whose last occurrence has already ended;
                // otherwise it opens a new lane. For example, A 9:00–10:00, B 9:30–11:00 and C
                // 10:00–10:30 give A in lane 0, B in lane 1 and C in lane 0, each with a count of
                // 2.
                if (lane[^1].End <= cur.Start) { lane.Add(cur); placed = true; break; }
            }
            if (!placed) lanes.Add(new List<CalendarOccurrence> { cur });
            cluster.Add(cur);
            if (clusterEnd < cur.End) clusterEnd = cur.End;
        }
        // The final cluster is flushed after the loop. An empty input returns an empty map.
        Flush();
        return result;
    }

    private Border ChipBorder(Brush fill, string text, CalendarOccurrence occ)
    {
        var border = new Border
        {
            Background = fill,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 2, 4, 2),
        };
        border.Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1,
        };
        // Tapping a chip opens the editor at this occurrence's start.
        border.Tapped += async (_, e) =>
        {
            // Marking the tap handled keeps it from bubbling to the parents' Tapped handlers, such
            // as the empty-hour-space handler that would start a new event.
            e.Handled = true;
            var session = CalendarSession;
            if (session is not null) await EditEventAsync(session, occ.Event, occ.Start);
        };
        return border;
    }

    private void OnCalendarToday(object sender, RoutedEventArgs e)
    {
        _calendarAnchor = DateTime.Today;
        _calendarSelected = DateTime.Today;
        RebuildCalendar();
    }

    private void OnCalendarPrev(object sender, RoutedEventArgs e)
    {
        // Prev and Next move the anchor by one unit of the current view and select the new anchor.
        _calendarSelected = _calendarAnchor = CalendarMath.ShiftAnchor(_calendarAnchor, _calendarView, -1);
        RebuildCalendar();
    }

    private void OnCalendarNext(object sender, RoutedEventArgs e)
    {
        _calendarSelected = _calendarAnchor = CalendarMath.ShiftAnchor(_calendarAnchor, _calendarView, 1);
        RebuildCalendar();
    }

    private void OnCalendarView(object sender, RoutedEventArgs e)
    {
        // The view name comes from the button's Tag and defaults to "month". The choice is saved
        // to preferences after the rebuild.
        _calendarView = (sender as FrameworkElement)?.Tag?.ToString() ?? "month";
        RebuildCalendar();
        PersistPrefs(false);
    }

    private void OnCalendarDay(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not CalendarCell cell) return;
        _calendarSelected = cell.Date;
        RebuildCalendar();
    }

    private void OnCalendarDayDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // The double-tapped element's own cell is preferred, then the grid's selected cell, then
        // the current selection. The new event starts at 10:00 that day.
        var cell = (fe.DataContext as CalendarCell)
                   ?? CalendarGrid.SelectedItem as CalendarCell;
        var day = cell?.Date ?? _calendarSelected.Date;
        _calendarSelected = day;
        QuickAddEvent(day.AddHours(10));
    }

    private async Task QuickAddEvent(DateTime startLocal)
    {
        var session = CalendarSession;
        // Without a calendar account, the user is asked to add one and no editor opens.
        if (session is null) { await NeedAccount(); return; }
        await EditEventAsync(session, null, startLocal);
    }

    /// <summary>The account picked in the calendar's account box, else the active one.</summary>
    private MailSession? CalendarSession => SessionFor(CalendarAccountBox);

    private Brush NowLineBrush { get; } = new SolidColorBrush(Color.FromArgb(255, 10, 111, 80));

    private void PaintCalendarAccounts() => PaintAccountBox(CalendarAccountBox);

    private void OnCalendarAccountChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while the account box is being repopulated, so refilling it does not trigger a
        // rebuild.
        if (!_paintingAccounts) RebuildCalendar();
    }

    // Month view: seven equal columns under the weekday header (weeks start on Sunday, as in
    // CalendarMath.MonthDays) and equal-height weeks that fill the grid.
    private void SizeCalendarGrid()
    {
        // The weekday header is built once. AbbreviatedDayNames starts at Sunday, matching a
        // Sunday-first grid.
        if (MonthWeekdays.Children.Count == 0)
        {
            for (int i = 0; i < 7; i++)
            {
                var name = new TextBlock
                {
                    Text = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[i],
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 4),
                };
                Grid.SetColumn(name, i);
                MonthWeekdays.Children.Add(name);
            }
        }
        if (CalendarGrid.ItemsPanelRoot is not ItemsWrapGrid panel || CalendarGrid.ActualWidth <= 0) return;
        // The week count is the cell count rounded up to whole weeks, so 42 cells give 6 weeks.
        int weeks = Math.Max(1, (_days.Count + 6) / 7);
        // The cell width is the floor of the grid width minus 1, divided by 7. For example, a
        // width of 701 gives 100 px cells. Week rows share the grid's height, with at least 40 px
        // each.
        panel.ItemWidth = Math.Floor((CalendarGrid.ActualWidth - 1) / 7);
        panel.ItemHeight = Math.Max(40, Math.Floor(CalendarGrid.ActualHeight / weeks));
    }

    private void OnCalendarGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_calendarView == "month") SizeCalendarGrid();
    }

    // Day columns follow the scroller's width, so a new width redraws the hour grid.
    private void OnHourScrollerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes are ignored, because only the width changes the column layout.
        if (e.NewSize.Width != e.PreviousSize.Width) PaintHourGrid(CalendarSession?.Store.CalendarEvents ?? []);
    }

    // A new event on the selected day, at the next full hour.
    private async void OnAddEvent(object sender, RoutedEventArgs e) =>
        await QuickAddEvent(_calendarSelected.Date.AddHours(Math.Min(23, DateTime.Now.Hour + 1)));

    private async void OnEventSelected(object sender, ItemClickEventArgs e)
    {
        // Only event rows whose Tag is an occurrence open the editor, and only when a calendar
        // account is available.
        if (e.ClickedItem is SimpleRow { Tag: CalendarOccurrence occ } && CalendarSession is { } session)
            await EditEventAsync(session, occ.Event, occ.Start);
    }

    // Right-click on an event row: open it, or delete it (a series goes whole; the editor offers
    // the narrower scopes).
    private void OnEventMenu(object sender, RightTappedRoutedEventArgs e)
    {
        if (e.OriginalSource is not FrameworkElement { DataContext: SimpleRow { Tag: CalendarOccurrence { Event: var ev } occ } } target
            || CalendarSession is not { } session) return;
        var open = new MenuFlyoutItem { Text = "Open" };
        open.Click += async (_, _) => await EditEventAsync(session, ev, occ.Start);
        var delete = new MenuFlyoutItem { Text = "Delete" };
        delete.Click += async (_, _) =>
        {
            // A recurrence other than empty or "none" is treated as a series, and the prompt says
            // every occurrence will be deleted.
            if (!await Confirm("Delete event", ev.Recurrence is { Length: > 0 } and not "none" ? $"Delete “{ev.Title}” and all its occurrences?" : $"Delete “{ev.Title}”?", "Delete")) return;
            try
            {
                // The hosted meeting is cancelled while the event that references it still exists.
                await session.CancelCalendarMeetingAsync(ev);
                // Any failure from cancelling or deleting is shown as a toast rather than thrown.
                session.DeleteCalendar(ev.Id);
            }
            catch (Exception ex) { ShowErrorToast(ex.Message); }
        };
        // The menu opens at the pointer position inside the row that was right-clicked.
        new MenuFlyout { Items = { open, delete } }.ShowAt(target, e.GetPosition(target));
        e.Handled = true;
    }
}

/// <summary>One day of the month grid; the template shows ToString(): the day, up to three events and "+n more".</summary>
public sealed class CalendarCell
{
    public DateTime Date { get; set; }
    public string Day { get; set; } = "";
    public string Key { get; set; } = "";
    public bool InMonth { get; set; }
    public bool IsToday { get; set; }
    public bool IsSelected { get; set; }
    public int EventCount { get; set; }
    public string Event1 { get; set; } = "";
    public string Event2 { get; set; } = "";
    public string Event3 { get; set; } = "";
    public string MoreText { get; set; } = "";
    public Brush? EventBrush1 { get; set; }
    public Brush? EventBrush2 { get; set; }
    public Brush? EventBrush3 { get; set; }

    /// <summary>An event's chip colour: its "#rrggbb", the names "green" and "teal", else the app green.</summary>
    public static Brush BrushForEvent(string? color) =>
        new SolidColorBrush(MainWindow.ColorFromHex(color switch { "green" => "#188038", "teal" => "#00796b", _ => color ?? "" }));

    /// <summary>
    /// Each non-empty part becomes one line. Today gets a "● " prefix and the selected day is shown
    /// in brackets, for example "● [14]".
    /// </summary>
    public override string ToString() =>
        string.Join("\n", new[] { (IsToday ? "● " : "") + (IsSelected ? $"[{Day}]" : Day), Event1, Event2, Event3, MoreText }.Where(t => t.Length > 0));
}

/// <summary>Places elements on the hour grid's Canvas.</summary>
internal static class TimedGridLayout
{
    /// <summary>Sets Canvas.Left/Top, Width and Height (NaN sizes to content); returns the element.</summary>
    public static T At<T>(T el, double left, double top, double width, double height) where T : FrameworkElement
    {
        // Sets the Canvas attached position and the element's explicit size in one call, and
        // returns the element so callers can add it inline.
        Canvas.SetLeft(el, left);
        Canvas.SetTop(el, top);
        el.Width = width;
        el.Height = height;
        return el;
    }
}
