using System.Text.Json.Nodes;
using Garvora.Kds.Expo;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Sync;
using static Garvora.Kds.Board.KdsOrderDocs;

namespace Garvora.Kds.Board;

/// <summary>What the views' taps do: each one a write through the sync signals, shown at once.</summary>
public sealed partial class KdsBoard
{
    private static SyncCommand OrderSet(string orderId, JsonObject set) => SyncCommand.New(SyncKinds.OrderSet, set, orderId);

    private static SyncCommand ItemSet(string orderId, string key, JsonObject set) => SyncCommand.New(SyncKinds.ItemSet, set, orderId, key);

    private static SyncCommand StateSet(string orderId, string key, KitchenState state) =>
        ItemSet(orderId, key, new JsonObject { [State] = StateName(state) });

    // ───────────────────────────── ticket work ─────────────────────────────

    /// <summary>A tap on a line moves it one step on. The line that finishes the order sends it to the pass.</summary>
    public void AdvanceItem(Ticket ticket, TicketItem item) => Gate(() =>
    {
        if (Current(ticket.OrderId) is not { } now || now.Items.FirstOrDefault(i => i.Key == item.Key) is not { Held: false } line
            || KdsBoardRules.NextState(line.State) is not { } next) return;
        var writes = new List<SyncCommand> { StateSet(now.OrderId, line.Key, next) };
        // A pinned ticket stays on the board (its bump is refused too), even with every line done.
        if (next == KitchenState.Done && !now.Pinned && KdsBoardRules.AllDone(now.Items.Select(i => i.Key == line.Key ? i with { State = next } : i)))
            writes.Add(OrderSet(now.OrderId, new JsonObject { [BumpedAt] = Now() }));
        Send(writes.ToArray());
    });

    /// <summary>Every fired, queued line of the ticket (as this screen shows it) starts cooking.</summary>
    public void StartAll(Ticket ticket) => Gate(() =>
    {
        var shown = ticket.Items.Select(i => i.Key).ToHashSet();
        if (Current(ticket.OrderId) is not { } now) return;
        Send(now.Items.Where(i => shown.Contains(i.Key) && !i.Held && i.State == KitchenState.Queued)
            .Select(i => StateSet(now.OrderId, i.Key, KitchenState.Cooking)).ToArray());
    });

    /// <summary>
    /// The screen's lines of the ticket are done. When that finishes the order it leaves the kitchen for
    /// the pass, and for a while the bump can be undone. A pinned ticket is never bumped by hand.
    /// </summary>
    public void BumpTicket(Ticket ticket) => Gate(() =>
    {
        if (Current(ticket.OrderId) is not { } before || before.Pinned) return;
        var shown = ticket.Items.Select(i => i.Key).ToHashSet();
        var finish = before.Items.Where(i => shown.Contains(i.Key) && !i.Held && i.State is not (KitchenState.Done or KitchenState.Cancelled)).ToList();
        var writes = finish.Select(i => StateSet(before.OrderId, i.Key, KitchenState.Done)).ToList();
        var at = Now();
        if (KdsBoardRules.AllDone(before.Items.Select(i => shown.Contains(i.Key) && finish.Contains(i) ? i with { State = KitchenState.Done } : i)))
            writes.Add(OrderSet(before.OrderId, new JsonObject { [BumpedAt] = at }));
        if (writes.Count == 0 || !Send(writes.ToArray())) return;
        lock (_gate)
        {
            _bumped[before.OrderId] = before;
            _undo = new RecallEntry(before.OrderId, before.HeaderNo, before.TableName, at, before);
            _undoUntil = at + UndoMs;
        }
        Later(UndoMs);
        Rebuild();
    });

    /// <summary>Puts the last bumped ticket back as it stood before the bump.</summary>
    public void UndoBump()
    {
        RecallEntry? undo;
        lock (_gate)
        {
            undo = _undoUntil > Now() ? _undo : null;
            _undo = null;
        }
        if (undo?.Ticket is { } was) Restore(was);
        Rebuild();
    }

    /// <summary>Writes the lines back to the states of <paramref name="was"/> and takes the order off the pass.</summary>
    private void Restore(Ticket was)
    {
        if (Order(was.OrderId) is not { } order) return;
        var now = Ticket(order, MenuItem, _deps.Texts.DeletedItem).Items.ToDictionary(i => i.Key);
        var writes = was.Items.Where(i => now.TryGetValue(i.Key, out var n) && n.State != i.State)
            .Select(i => StateSet(was.OrderId, i.Key, i.State)).ToList();
        if (IsBumped(order)) writes.Add(OrderSet(was.OrderId, new JsonObject { [BumpedAt] = null }));
        Send(writes.ToArray());
    }

    /// <summary>Brings a bumped order back onto the rail: its done lines wait at Ready to be checked and bumped again.</summary>
    public void RecallTicket(RecallEntry entry) => Gate(() =>
    {
        if (Order(entry.OrderId) is not { } order) return;
        lock (_gate) if (_recallViewId == entry.OrderId) _recallViewId = null;
        Send(BackOnTheRail(order));
    });

    /// <summary>The writes that put a bumped order back on the rail, its done lines at Ready.</summary>
    private SyncCommand[] BackOnTheRail(JsonObject order)
    {
        var t = Ticket(order, MenuItem, _deps.Texts.DeletedItem);
        var writes = t.Items.Where(i => i.State == KitchenState.Done).Select(i => StateSet(t.OrderId, i.Key, KitchenState.Ready)).ToList();
        writes.Add(OrderSet(t.OrderId, BackToKitchen(order)));
        return writes.ToArray();
    }

    /// <summary>Brings one served line of a bumped order back; a line that isn't served says
    /// <paramref name="nothing"/> instead.</summary>
    public void RecallLine(RecallEntry entry, string key, string nothing) => Gate(() =>
    {
        if (Order(entry.OrderId) is not { } order
            || Ticket(order, MenuItem, _deps.Texts.DeletedItem).Items.FirstOrDefault(i => i.Key == key) is not { State: KitchenState.Done })
        {
            ShowToast(nothing);
            Rebuild();
            return;
        }
        Send(StateSet(entry.OrderId, key, KitchenState.Ready), OrderSet(entry.OrderId, BackToKitchen(order)));
    });

    /// <summary>The order's fields that put it back on the kitchen rail (off the pass, not handed).</summary>
    private static JsonObject BackToKitchen(JsonObject order)
    {
        var set = new JsonObject { [BumpedAt] = null };
        if (!IsOpen(order))
        {
            set[Status] = "open";
            set[HandedAt] = null;
        }
        return set;
    }

    /// <summary>Opens the recall panel's line view on the order, or closes it when it is open.</summary>
    public void ToggleRecallView(RecallEntry entry)
    {
        lock (_gate) _recallViewId = _recallViewId == entry.OrderId ? null : entry.OrderId;
        Rebuild();
    }

    /// <summary>A scheduled order goes to the kitchen now instead of at its time; its clock starts now.</summary>
    public void FireNow(string orderId) => Gate(() =>
    {
        if (Order(orderId) is null) return;
        Send(OrderSet(orderId, new JsonObject { ["holdReleaseMs"] = null, ["firedAtMs"] = Now() }));
    });

    /// <summary>Fires a held course: its lines join the kitchen's work now.</summary>
    public void FireCourse(Ticket ticket, int course)
    {
        if (_ui.ActionContext is { } ctx && KdsTicketActions.FireBlock(ctx) is { } block)
        {
            ExplainBlocked(block);
            return;
        }
        Gate(() =>
        {
            if (Current(ticket.OrderId) is not { } now) return;
            Send(now.Items.Where(i => i.Held && i.Course == course)
                .Select(i => ItemSet(now.OrderId, i.Key, new JsonObject { ["held"] = false })).ToArray());
        });
    }

    /// <summary>The ⋯ menu: rush and pin toggle, priority steps round 0…max, reprint stamps the time.</summary>
    public void TicketAction(Ticket ticket, KdsTicketAction action)
    {
        if (_ui.ActionContext is { } ctx && KdsTicketActions.Block(action, ctx, ticket.LocationId) is { } block)
        {
            ExplainBlocked(block);
            return;
        }
        Gate(() =>
        {
            if (Current(ticket.OrderId) is not { } now) return;
            var set = action switch
            {
                KdsTicketAction.Rush => new JsonObject { ["rush"] = !now.Rush },
                KdsTicketAction.Pin => new JsonObject { ["pinned"] = !now.Pinned },
                KdsTicketAction.Priority => new JsonObject
                {
                    ["priority"] = (LineFlags.NormalizeKitchenPriority(now.Priority) + 1) % (LineFlags.MaxKitchenPriority + 1),
                },
                _ => new JsonObject { ["reprintAtMs"] = Now() },
            };
            Send(OrderSet(now.OrderId, set));
        });
    }

    /// <summary>
    /// Says why an action was refused: a missing cook opens the cook sign-in; otherwise a toast names
    /// the stations that hold it, or the ticket's location this screen doesn't serve.
    /// </summary>
    public void ExplainBlocked(KdsActionBlock block)
    {
        switch (block.Reason)
        {
            case KdsActionBlockReason.NoCook:
                Gate(() => { });
                return;
            case KdsActionBlockReason.Stations:
                ShowToast("🔒 " + string.Join(", ", block.Stations));
                break;
            default:
                ShowToast("📍 " + string.Join(", ", _ui.Locations.Where(l => _ui.LocationFilter == null || l.Id == _ui.LocationFilter)
                    .Select(l => l.DisplayName)));
                break;
        }
        Rebuild();
    }

    /// <summary>Marks a kitchen message read; its button stays disabled until the backend has it.</summary>
    public void MarkKitchenMsgRead(Ticket ticket, KitchenMsg msg)
    {
        if (Order(ticket.OrderId)?["kitchenMsgs"] is not JsonArray msgs) return;
        var updated = msgs.DeepClone().AsArray();
        foreach (var m in updated.OfType<JsonObject>().Where(m => Str(m, "id") == msg.Id)) m["unread"] = false;
        var command = OrderSet(ticket.OrderId, new JsonObject { ["kitchenMsgs"] = updated });
        lock (_gate) _msgPending[msg.Id] = command.Id;
        if (!Send(command))
        {
            lock (_gate) _msgPending.Remove(msg.Id);
            Rebuild();
        }
    }

    public void AckVoidAlert(string id)
    {
        lock (_gate) _voids.RemoveAll(v => v.Id == id);
        Rebuild();
    }

    /// <summary>The kitchen has seen the admin's scheme change.</summary>
    public void DismissSchemeNotice()
    {
        lock (_gate)
        {
            _schemeSeen = _settingsDoc == null ? _schemeSeen : Str(_settingsDoc, "schemeVersion") ?? _schemeSeen;
            _deps.Prefs.Set("board.schemeSeen", _schemeSeen);
        }
        Rebuild();
    }

    /// <summary>The line's dish card over the board; read from the menu, loaded first when it isn't yet.</summary>
    public void OpenServing(TicketItem item)
    {
        bool load;
        lock (_gate)
        {
            _servingItem = item;
            _serving = ServingOf(item);
            load = _menu == null;
        }
        if (load) Request(Topics.Menu);
        Rebuild();
    }

    public void CloseServing()
    {
        lock (_gate)
        {
            _servingItem = null;
            _serving = null;
        }
        Rebuild();
    }

    // ───────────────────────────── stop list ─────────────────────────────

    /// <summary>The stop list is about to show: read it fresh.</summary>
    public void OpenStopList() => Request(Topics.Menu);

    /// <summary>Takes a dish out of sale at the panel's location (<paramref name="out"/>) or puts it back.</summary>
    public void SetStop(KdsStopRow row, bool @out)
    {
        string? location;
        lock (_gate) location = StopLocation(_ui.LocationFilter);
        if (location == null || _ui.StationMode) return;
        Send(SyncCommand.New(SyncKinds.StopSet, new JsonObject { ["out"] = @out }, itemId: row.Id, locationId: location));
    }

    // ───────────────────────────── places and stations ─────────────────────────────

    /// <summary>Shows one location (null: all); remembered across restarts.</summary>
    public void SetLocationFilter(string? locationId)
    {
        lock (_gate) _locationFilter = locationId;
        _deps.Prefs.Set("board.location", locationId);
        Rebuild();
    }

    /// <summary>Adds the station to the screen's picks, or takes it out; a locked screen keeps its preset.</summary>
    public void ToggleStation(string stationId)
    {
        lock (_gate)
        {
            if (_lockedPresetId != null) return;
            if (!_stationIds.Remove(stationId)) _stationIds.Add(stationId);
        }
        SaveStations();
    }

    public void ClearStations()
    {
        lock (_gate)
        {
            if (_lockedPresetId != null) return;
            _stationIds.Clear();
        }
        SaveStations();
    }

    private void SaveStations()
    {
        _deps.Prefs.Set("board.stations", _stationIds.Order(StringComparer.Ordinal).ToList());
        Rebuild();
    }

    /// <summary>Locks the screen to the preset's stations until unlocked.</summary>
    public void LockToPreset(KdsStationPreset preset)
    {
        lock (_gate) _lockedPresetId = preset.Id;
        _deps.Prefs.Set("board.preset", preset.Id);
        Rebuild();
    }

    public void UnlockPreset()
    {
        lock (_gate) _lockedPresetId = null;
        _deps.Prefs.Set<string>("board.preset", null);
        Rebuild();
    }

    /// <summary>Runs the station on a saved set (null: all stations); remembered across restarts.</summary>
    public void SwitchStationSet(string? setId)
    {
        lock (_gate) _activeSetId = setId;
        _deps.Prefs.Set("board.stationSet", setId);
        Rebuild();
    }

    // ───────────────────────────── settings, sound, mode ─────────────────────────────

    /// <summary>This terminal's settings; kept across restarts.</summary>
    public void UpdateSettings(KdsSettings settings)
    {
        lock (_gate) _settings = settings;
        _deps.Prefs.Set("board.settings", settings);
        Rebuild();
    }

    public void SetSoundPrefs(KdsSoundPrefs sound)
    {
        lock (_gate) _sound = sound;
        _deps.Prefs.Set("board.sound", sound);
        Rebuild();
    }

    public void ToggleSound()
    {
        lock (_gate) _soundOn = !_soundOn;
        _deps.Prefs.Set("board.soundOn", _soundOn);
        Rebuild();
    }

    /// <summary>Plays the chime once (the volume slider's preview).</summary>
    public void PreviewBeep() => _deps.Beep();

    public void SetMode(KdsMode mode)
    {
        lock (_gate) _mode = mode;
        _deps.Prefs.Mode = mode;
        Rebuild();
    }

    /// <summary>
    /// The kitchen view's once-a-second sound check. With the chime on "until started" it rings again
    /// every <see cref="ChimeRepeatMs"/> while a ticket nobody has started is on the rail; the late alert
    /// rings once for each ticket that turns late.
    /// </summary>
    public void SoundTick(long nowMs, bool anyUnstarted, IReadOnlyList<string> lateIds)
    {
        var ring = false;
        lock (_gate)
        {
            var late = lateIds.ToHashSet();
            var newlyLate = late.Except(_lateRung).Any();
            _lateRung.IntersectWith(late);
            _lateRung.UnionWith(late);
            if (!_soundOn) return;
            if (_sound.NewChime && _sound.RingMode == KitchenRingMode.Continuous && anyUnstarted && nowMs - _lastChime >= ChimeRepeatMs)
                ring = true;
            if (_sound.LateAlert && newlyLate) ring = true;
            if (ring) _lastChime = nowMs;
        }
        if (ring) _deps.Beep();
    }

    // ───────────────────────────── expo ─────────────────────────────

    public void SetExpoFilter(ExpoGroup? group)
    {
        lock (_gate) _expoFilter = group;
        Rebuild();
    }

    /// <summary>A station with nobody signed in can't hand orders over: the person who does must be known.</summary>
    private bool NeedsPerson()
    {
        if (!_ui.StationMode) return false;
        ShowToast(_deps.Texts.StationHandoffSignIn);
        Rebuild();
        return true;
    }

    /// <summary>The order leaves the pass: handed to the table, the guest or the courier.</summary>
    public void HandOff(ExpoEntry entry)
    {
        if (NeedsPerson() || Order(entry.OrderId) is not { } order || !AtPass(order)) return;
        if (Send(OrderSet(entry.OrderId, new JsonObject { [Status] = "handed", [HandedAt] = Now() })))
        {
            ShowToast(_deps.Texts.HandedOverToast);
            Rebuild();
        }
    }

    /// <summary>The expo sends the order back: it returns to the kitchen rail with its lines at Ready.</summary>
    public void ReturnToKitchen(ExpoEntry entry)
    {
        if (NeedsPerson() || Order(entry.OrderId) is not { } order) return;
        Send(BackOnTheRail(order));
    }

    /// <summary>
    /// The courier's food is back in the expo's hands: the return closes, a cancelled order closes with
    /// it, and the rest waits at the pass again. The card follows the write: sending, then (once the
    /// backend has it) read back to see the return closed; refused, or unconfirmed when no answer came.
    /// </summary>
    public void ReceiveReturn(ExpoReturnEntry entry)
    {
        if (NeedsPerson()) return;
        string? refusal = null;
        if (!string.IsNullOrEmpty(_ui.MySub) && _ui.MySub == entry.HolderSub) refusal = "self_receive";
        else if (Order(entry.OrderId) is not { } order) refusal = "order_closed";
        else if (Return(order) is not { } open) refusal = "no_open_return";
        else if (open.HolderSub != entry.HolderSub) refusal = "changed";
        if (refusal != null)
        {
            lock (_gate) _receive[entry.OrderId] = new ExpoReceiveState(ExpoReceivePhase.Rejected, refusal);
            if (refusal == "self_receive") ShowToast(_deps.Texts.LifecycleSelfReceive);
            Rebuild();
            return;
        }
        var set = new JsonObject { ["return"] = null, ["receivedAtMs"] = Now(), [HandedAt] = null };
        set[Status] = entry.Cancelled ? "cancelled" : "open";
        var command = OrderSet(entry.OrderId, set);
        lock (_gate)
        {
            _receive[entry.OrderId] = new ExpoReceiveState(ExpoReceivePhase.Receiving);
            _receiveCmd[entry.OrderId] = command.Id;
        }
        if (!Send(command))
        {
            lock (_gate)
            {
                _receive.Remove(entry.OrderId);
                _receiveCmd.Remove(entry.OrderId);
            }
            Rebuild();
            return;
        }
        // No word from the backend in time: the outcome is unknown until a recheck.
        _ = Task.Delay(ReceiveConfirmMs).ContinueWith(_ =>
        {
            lock (_gate)
            {
                if (_receiveCmd.GetValueOrDefault(entry.OrderId) != command.Id
                    || _receive.GetValueOrDefault(entry.OrderId)?.Phase != ExpoReceivePhase.Receiving) return;
                _receive[entry.OrderId] = new ExpoReceiveState(ExpoReceivePhase.Unconfirmed);
            }
            Rebuild();
        }, TaskScheduler.Default);
    }

    /// <summary>Reads the order again to settle a receive whose outcome is unknown.</summary>
    public void RecheckReturn(ExpoReturnEntry entry)
    {
        lock (_gate) _receive[entry.OrderId] = new ExpoReceiveState(ExpoReceivePhase.Accepting);
        Rebuild();
        Request(Topics.Orders);
    }

    /// <summary>Clears the receive's outcome from the card; the return stays until received.</summary>
    public void DismissReturn(ExpoReturnEntry entry)
    {
        lock (_gate)
        {
            _receive.Remove(entry.OrderId);
            _receiveCmd.Remove(entry.OrderId);
        }
        Rebuild();
    }

    /// <summary>
    /// After a load, receives being read back settle: the return is closed at the backend (done), or
    /// not yet (unconfirmed while the write is still on its way). A failed read leaves them in doubt.
    /// </summary>
    private void SettleReceives(bool loaded)
    {
        var undelivered = _pending.Where(p => p.DeliveredEpoch == null).Select(p => p.Command.Id).ToHashSet();
        foreach (var (orderId, state) in _receive.Where(r => r.Value.Phase == ExpoReceivePhase.Accepting).ToList())
        {
            if (!loaded)
            {
                _receive[orderId] = new ExpoReceiveState(ExpoReceivePhase.ReadError);
                continue;
            }
            var atBackend = KdsOrderDocs.Orders(_ordersDoc).FirstOrDefault(o => Id(o) == orderId);
            if (atBackend == null || atBackend["return"] is not JsonObject)
            {
                _receive.Remove(orderId);
                _receiveCmd.Remove(orderId);
            }
            else if (_receiveCmd.TryGetValue(orderId, out var cmd) && undelivered.Contains(cmd))
                _receive[orderId] = new ExpoReceiveState(ExpoReceivePhase.Unconfirmed);
            else if (!_receiveCmd.ContainsKey(orderId))
                _receive[orderId] = new ExpoReceiveState(ExpoReceivePhase.Unconfirmed);
        }
    }
}
