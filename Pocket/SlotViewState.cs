namespace Pocket {
/// <summary>Snapshot of the slot display, taken once per rebuild.
/// Reads each slot once, keeps the parsed data, and knows which slot
/// is truly latest (chronology + slot order).</summary>
internal sealed class SlotViewState {
	internal readonly struct Entry {
		internal readonly GameSaveData Data;
		internal readonly bool Exists;
		internal readonly string Error;
		internal readonly bool Loading;
		internal Entry(GameSaveData data, bool exists, string error = null, bool loading = false) {
			Data = data; Exists = exists; Error = error; Loading = loading;
		}
		// Saving never targets slot 0; loading needs readable data.
		internal bool Available(bool saving, int slot) => !Loading && (saving ? slot != 0 : Data != null);
		/// <summary>
		/// Title precedence: loading, then load error, then label, then unreadable file, then
		/// empty.
		/// </summary>
		internal string Title => Loading ? "読み込み中…"
			: Error ?? Data?.label ?? (Exists ? "読み込めないデータ" : "空きスロット");
	}

	/// <summary>
	/// Index 0 plus 15 paged slots; entries are indexed by slot number, not by display position.
	/// </summary>
	internal readonly Entry[] Entries = new Entry[SaveStore.SlotCount];
	internal int Latest { get; private set; } = -1;

	internal static SlotViewState Read(int justSaved, bool asynchronous = false, int page = 0) {
		var state = new SlotViewState();
		GameSaveData newest = null;
		for (var i = 0; i < state.Entries.Length; i++) {
			// Page rotation over slots 1–15: page 1, i = 1 gives 1 + (5 + 0) % 15 = slot 6.
			int slot = i == 0 ? 0 : 1 + (page * SaveSlotsUi.PageSize + i - 1) % (state.Entries.Length - 1);
			if (asynchronous && !SaveSlotRepository.TryReadForDisplay(slot, out _)) {
				// A slot still loading gets no data, so it cannot become Latest.
				state.Entries[slot] = new Entry(null, false, null, true);
				continue;
			}
			var data = SaveSlotRepository.ReadGameForDisplay(slot);
			state.Entries[slot] = new Entry(data, data != null || SaveStore.SlotFileExists(slot),
				data == null ? SaveStore.SlotLoadError(slot) : null);
			// Strictly newer only, so on a tie the earlier-read slot stays Latest.
			if (data != null && SaveChronology.Compare(data, newest) > 0) {
				state.Latest = slot;
				newest = data;
			}
		}
		// Full timestamps can tie; display the slot the caller actually saved.
		if (newest != null && justSaved >= 0 && justSaved < state.Entries.Length
				&& SaveChronology.Compare(state.Entries[justSaved].Data, newest) == 0)
			state.Latest = justSaved;
		return state;
	}
}
}
