/*
 * Receives the COM control's _IShedPlayer3CtlEvents callbacks and hands each one to the owning
 * wrapper's Raise method, passing the wrapper as sender with empty EventArgs.
 */
namespace AxSHEDPLAYER3Lib
{
  /// <summary>
  /// Handles sinking of connection point events.
  /// </summary>
  [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
  public class AxShedPlayer3CtlEventMulticaster : SHEDPLAYER3Lib._IShedPlayer3CtlEvents
  {
    /// <summary>
    /// Set only by the constructor; each callback dereferences it, so a null parent would throw
    /// when an event arrives.
    /// </summary>
    private AxShedPlayer3Ctl parent;

    public AxShedPlayer3CtlEventMulticaster(AxShedPlayer3Ctl parent)
    {
      this.parent = parent;
    }

    public virtual void TrimChanged()
    {
      System.EventArgs e = new System.EventArgs();
      parent.RaiseOnTrimChanged(parent, e);
    }

    public virtual void InfoClicked()
    {
      System.EventArgs e = new System.EventArgs();
      parent.RaiseOnInfoClicked(parent, e);
    }

  }

}
