/*
 * Carries one received CCMessage to MessageReceived handlers; the message is set once, by the
 * constructor.
 */
using System;

namespace SymeZa.Cytokine
{
  public class CCMessageEventArgs : EventArgs
  {
    public CCMessage Message {
      get;
      private set;
    }

    public CCMessageEventArgs(CCMessage msg)
    {
      Message = msg;
    }
  }
}
