/*
 * One badge: a borderless topmost form for one screen, not in the taskbar and shown without taking
 * focus, filled by a label that App paints and listens to.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelteZa
{
    /// <summary>Плашка с сахаром на одном мониторе.</summary>
    internal class Overlay : Form
    {
        public Screen Screen { get; }
        public Label Label { get; }
        /// <summary>Set by App while a fullscreen window covers this screen.</summary>
        public bool HiddenForFullscreen { get; set; }

        public Overlay(Screen screen, Font font, ContextMenuStrip menu)
        {
            Screen = screen;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Label = new Label
            {
                Dock = DockStyle.Fill, Font = font, TextAlign = ContentAlignment.MiddleCenter,
                ContextMenuStrip = menu,
            };
            Controls.Add(Label);
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }
    }
}
