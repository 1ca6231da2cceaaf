/*
 * Declares what the global search dialog works with: a hit record that carries its source, id,
 * key, display text, a trial flag and an optional saved finder part, a list of hits flagged when
 * it still needs preparation, and the dialog's state. That state covers one enumerator per source,
 * a cancellation source, a pending page task, timers and the chosen hit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValroLor {
public partial class MainForm {
  sealed class GlobalHit {
    internal GlobalSource Source;
    internal int Id;
    internal string Key;
    internal string Title;
    internal string Detail;
    internal bool Trial;
    internal SavedFinderPart NativePart;
  }

  sealed class GlobalPartsPage : List<GlobalHit> {
    internal bool NeedsPreparation;
  }

  sealed partial class GlobalSearchDialog : Form {
    internal const int Limit = 15;
    readonly MainForm app;
    readonly TextBox input;
    readonly ListView list;
    readonly Label note;
    readonly Button prepare;
    readonly System.Windows.Forms.Timer pulse;
    readonly Dictionary<GlobalSource, IEnumerator<GlobalHit>> scans;
    readonly int[] counts;
    readonly EventHandler accessChanged;
    CancellationTokenSource cancel;
    Task<GlobalPartsPage> mine;
    string query, actor;
    int rights;
    bool trial, pending, partsDone, partsFailed;
    DateTime due, nextAccessCheck;
    internal GlobalHit Chosen { get; private set; }
  }
}
}
