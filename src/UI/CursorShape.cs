/*
 * Changes a window's mouse cursor for as long as this object lives, for use in a using block. The
 * constructor sets the requested cursor and then handles pending GTK events so the change shows at
 * once. Dispose puts back the plain left-pointer arrow.
 */
using System;
using Gdk;
using Gtk;

namespace MyInventory.UI
{
	#region Using Directives

	#endregion

	public class CursorShape : IDisposable
	{
		#region Fields (1)

		private Gtk.Window mWindow;

		#endregion Fields

		#region Constructors (1)

		public CursorShape(Gtk.Window window, CursorType cursorType)
		{
			mWindow = window;
			window.GdkWindow.Cursor = new Cursor(cursorType);
			// Handling every queued event here lets the new cursor be drawn before control
			// returns, even if the caller then keeps the main loop busy.
			while (Application.EventsPending())
			{
				Application.RunIteration ();
			}
		}

		#endregion Constructors

		#region IDisposable Members (2)

		public void Dispose()
		{
          this.Dispose(true);
          System.GC.SuppressFinalize(this);
        }

      protected virtual void Dispose(bool disposing)
      {
        if (!this.disposed)
        {
          if (disposing)
          {
            // This restores the standard left pointer, not whatever cursor the window had before
            // the constructor ran.
            mWindow.GdkWindow.Cursor = new Gdk.Cursor(Gdk.CursorType.LeftPtr);
 				  }
        }
        disposed = true;
      }

		#endregion
    #region Part of IDisposable pattern

		private bool disposed;
		#endregion Part of IDisposable pattern
 	}
}
