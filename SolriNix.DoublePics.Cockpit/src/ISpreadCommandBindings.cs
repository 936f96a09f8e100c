/*
 * Defines the close handshake for document windows, plus an obsolete extension that adds a single
 * step to spread command bindings.
 */
using System;

namespace SolriNix.DoublePics.Cockpit{
  internal interface IDocWindowCommunication {
    bool IsDatabaseSpecific { get; }
    bool CanClose();
    void NotifyClosed();
  }

  [Obsolete("ICommands verwenden")]
  internal interface ISpreadCommandBindings : IDocWindowCommunication{
    void SpreadCommandBindings();
  }
}
