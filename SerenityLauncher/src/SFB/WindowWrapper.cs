/*
 * Wraps a raw native window handle in the Windows Forms IWin32Window interface and returns it
 * unchanged from Handle.
 */
using System;
using System.Windows.Forms;

namespace SFB
{
    public class WindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
