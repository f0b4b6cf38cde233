/*
 * The history popup opened from a badge: a range picker across the top, the glucose curve over the
 * chosen hours with the target band and the day's maximum, and the error text while there is
 * nothing to draw. App loads the points; picking a range only reports it through RangeChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace MelteZa
{
    /// <summary>График сахара за последние часы.</summary>
    internal class ChartPopup : Form
    {
        /// <summary>
        /// The hour spans offered as buttons; the first entry, 3, is also the starting value of
        /// Hours.
        /// </summary>
        private static readonly int[] Ranges = { 3, 6, 12, 24 };
        /// <summary>
        /// Kept so MarkRange can recolour every button after a pick; each button's Tag holds its
        /// hour count.
        /// </summary>
        private readonly List<Button> rangeButtons = new List<Button>();

        /// <summary>
        /// Changes only through Pick, so it always equals one of the Ranges values.
        /// </summary>
        public int Hours { get; private set; } = Ranges[0];
        /// <summary>Null until App's first load finishes.</summary>
        public List<(DateTime, double)> Points { get; set; }
        /// <summary>
        /// Drawn, centred, only while Points is null or empty; the empty default draws nothing.
        /// </summary>
        public string Error { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>Target band and day maximum; drawn only when App has set them.</summary>
        public double? Low { get; set; }
        public double? High { get; set; }
        public double? DayMax { get; set; }
        /// <summary>
        /// Raised only when a different span is picked; the popup does not replace Points itself.
        /// </summary>
        public event Action<int> RangeChanged;

        public ChartPopup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(480, 260);
            BackColor = ColorTranslator.FromHtml("#1E293B");
            ForeColor = ColorTranslator.FromHtml("#D1D5DB");
            Font = new Font("Segoe UI", 9f);
            DoubleBuffered = true;
            // Buttons stand right to left from the top right corner, the shortest range last.
            int x = ClientSize.Width - 6;
            // LINQ Reverse yields a reversed sequence and leaves the static array, and so
            // Ranges[0], untouched.
            foreach (int h in Ranges.Reverse())
            {
                Button b = new Button
                {
                    Text = h + " ч", FlatStyle = FlatStyle.Flat, Size = new Size(44, 24), TabStop = false,
                };
                b.FlatAppearance.BorderSize = 0;
                x -= b.Width + 2;
                b.Location = new Point(x, 4);
                b.Tag = h;
                // A foreach variable is fresh on each pass, so each handler keeps its own hour
                // count.
                b.Click += delegate { Pick(h); };
                rangeButtons.Add(b);
                Controls.Add(b);
            }
            // Called once here so the starting 3 h button is highlighted before any click.
            MarkRange();
        }

        private void Pick(int h)
        {
            // A click on the span already shown raises no event and causes no repaint.
            if (h == Hours) return;
            Hours = h;
            MarkRange();
            // Hours is set first so a handler reading it sees the new span; Points keep their old
            // value here, so the repaint shows them over the new span.
            if (RangeChanged != null) RangeChanged(h);
            Invalidate();
        }

        private void MarkRange()
        {
            foreach (Button b in rangeButtons)
            {
                bool on = (int)b.Tag == Hours;
                b.BackColor = on ? ColorTranslator.FromHtml("#334155") : BackColor;
                b.ForeColor = on ? Color.White : ForeColor;
            }
        }

        /// <summary>Just above the badge, right edges aligned, kept inside the working area.</summary>
        public void PlaceAbove(Rectangle badge, Screen screen)
        {
            Rectangle wa = screen.WorkingArea;
            // Right edges align, then the working area's right and left edges clamp it, the left
            // edge winning last: badge.Right 1900, Width 480, wa.Right 1920 gives min(1420, 1440)
            // = 1420.
            int x = Math.Max(wa.Left, Math.Min(badge.Right - Width, wa.Right - Width));
            // The aim is 4 px above the badge; near the top of the working area it is clamped to
            // wa.Top and may cover the badge.
            int y = Math.Max(wa.Top, Math.Min(badge.Top - Height - 4, wa.Bottom - Height));
            Location = new Point(x, y);
        }

        private static string Num(double v)
        {
            // At most one decimal, with a comma as separator: 7.0 gives "7" and 7.46 gives "7,5".
            return v.ToString("0.#", CultureInfo.InvariantCulture).Replace(".", ",");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush text = new SolidBrush(ForeColor))
            {
                g.DrawString(Title, Font, text, 8, 8);
                // Null (nothing loaded yet) and an empty list both show only Error, with no axes.
                if (Points == null || Points.Count == 0)
                {
                    g.DrawString(Error, Font, text, ClientRectangle,
                        new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    return;
                }
                // The margins leave room for value labels on the left, title and buttons on top
                // and hour labels below: on 480×260 the area runs from 36,36 to 470,238.
                Rectangle area = new Rectangle(36, 36, ClientSize.Width - 46, ClientSize.Height - 58);
                // The span ends at the clock, not at the last point, so a stale curve stops short
                // of the right edge.
                DateTime to = DateTime.Now, from = to.AddHours(-Hours);
                // The value scale takes whole units around the points and whatever limits are set.
                List<double> all = Points.Select(p => p.Item2).ToList();
                foreach (double? v in new[] { Low, High, DayMax })
                    if (v.HasValue) all.Add(v.Value);
                // Limits widen to whole units with one to spare, lo not below 0: values 4.2–9.8
                // with High 10 give lo 3 and hi 11; for non-negative values hi − lo is at least 2,
                // so Y never divides by zero.
                double lo = Math.Max(0, Math.Floor(all.Min()) - 1), hi = Math.Ceiling(all.Max()) + 1;
                Func<DateTime, float> X = t => area.Left + (float)((t - from).TotalSeconds / (to - from).TotalSeconds * area.Width);
                // Inverted because screen y grows downward, so higher values sit nearer area.Top.
                Func<double, float> Y = v => area.Bottom - (float)((v - lo) / (hi - lo) * area.Height);
                if (Low.HasValue && High.HasValue)
                    using (SolidBrush band = new SolidBrush(Color.FromArgb(40, 74, 222, 128)))
                        g.FillRectangle(band, area.Left, Y(High.Value), area.Width, Y(Low.Value) - Y(High.Value));
                using (Pen grid = new Pen(Color.FromArgb(60, 209, 213, 219)))
                {
                    // Step is at least one unit, giving about five lines: lo 3, hi 11 gives
                    // ceil(8/5) = 2 and lines at 3, 5, 7, 9, 11.
                    double step = Math.Max(1, Math.Ceiling((hi - lo) / 5));
                    for (double v = lo; v <= hi; v += step)
                    {
                        g.DrawLine(grid, area.Left, Y(v), area.Right, Y(v));
                        g.DrawString(Num(v), Font, text, 4, Y(v) - 8);
                    }
                    // Integer division: 3 and 6 h give 1, 12 h gives 2, 24 h gives 4.
                    int hoursStep = Math.Max(1, Hours / 6);
                    // Marks fall on whole hours counted back from the current one: at 14:37 with 3
                    // h they are 14:00, 13:00 and 12:00, and 11:00 is left out as before from.
                    DateTime mark = new DateTime(to.Year, to.Month, to.Day, to.Hour, 0, 0);
                    for (; mark > from; mark = mark.AddHours(-hoursStep))
                    {
                        g.DrawLine(grid, X(mark), area.Top, X(mark), area.Bottom);
                        g.DrawString(mark.ToString("HH:mm"), Font, text, X(mark) - 16, area.Bottom + 4);
                    }
                }
                if (DayMax.HasValue)
                    using (Pen max = new Pen(ColorTranslator.FromHtml("#F59E0B")) { DashStyle = DashStyle.Dash })
                    using (SolidBrush maxText = new SolidBrush(max.Color))
                    {
                        g.DrawLine(max, area.Left, Y(DayMax.Value), area.Right, Y(DayMax.Value));
                        g.DrawString("макс. за день " + Num(DayMax.Value), Font, maxText, area.Left + 4, Y(DayMax.Value) - 16);
                    }
                // Only points older than from are dropped.
                PointF[] curve = Points.Where(p => p.Item1 >= from)
                    .Select(p => new PointF(X(p.Item1), Y(p.Item2))).ToArray();
                using (Pen line = new Pen(ColorTranslator.FromHtml("#4ADE80"), 2f))
                {
                    // DrawLines needs at least two points; a single reading shows as a dot only.
                    if (curve.Length > 1) g.DrawLines(line, curve);
                    foreach (PointF p in curve) g.FillEllipse(line.Brush, p.X - 2, p.Y - 2, 4, 4);
                }
            }
        }
    }
}
