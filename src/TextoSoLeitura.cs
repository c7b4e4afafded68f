/*
 * Shows read-only rich text that cannot be selected, edited or kept focused. WndProc drops clicks
 * and left-button drags before the control handles them. On focus it hides the caret and passes
 * focus to the next control once the message is done. OnSelectionChanged collapses any selection
 * that still appears.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WellaBex.Launcher
{
    /// <summary>RichTextBox somente leitura, sem cursor de texto, seleção nem foco.</summary>
    public sealed class TextoSoLeitura : RichTextBox
    {
        [DllImport("user32.dll")] private static extern bool HideCaret(IntPtr hWnd);
        private const int WM_SETFOCUS = 0x0007, WM_LBUTTONDOWN = 0x201, WM_LBUTTONDBLCLK = 0x203,
            WM_RBUTTONDOWN = 0x204, WM_MOUSEMOVE = 0x200;
        public TextoSoLeitura()
        {
            ReadOnly = true; TabStop = false; ShortcutsEnabled = false; DetectUrls = false;
            Cursor = Cursors.Arrow; ContextMenuStrip = new ContextMenuStrip();
            SetStyle(ControlStyles.Selectable, false);
        }
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_LBUTTONDBLCLK || m.Msg == WM_RBUTTONDOWN) return;
            if (m.Msg == WM_MOUSEMOVE && (MouseButtons & MouseButtons.Left) != 0) return;
            base.WndProc(ref m);
            if (m.Msg == WM_SETFOCUS)
            {
                HideCaret(Handle);
                Form f = FindForm();
                // BeginInvoke moves focus only after the focus message has been handled; the
                // arguments mean forward, tab stops only, nested and wrap around.
                if (f != null) f.BeginInvoke((Action)(delegate { f.SelectNextControl(this, true, true, true, true); }));
            }
        }
        protected override void OnSelectionChanged(EventArgs e)
        {
            // Select(0, 0) raises this event again, but with length 0, so it does not loop.
            if (SelectionLength != 0) Select(0, 0);
            HideCaret(Handle);
            base.OnSelectionChanged(e);
        }
    }
}
