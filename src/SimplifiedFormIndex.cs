using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SpellingFixer30
{
	internal class SimplifiedFormIndex
	{
		private readonly HashtableStore _map;
		private Dictionary<string, List<KeyValuePair<string, SpellFixerWord>>> _index;
		private int _countWhenBuilt = -1;

		public SimplifiedFormIndex(HashtableStore map)
		{
			_map = map;
		}

		public IEnumerable<KeyValuePair<string, SpellFixerWord>> Matches(string simplifiedForm)
		{
			// The index rebuilds when the store's count grows past the count seen at build time,
			// or when a word in the store isn't indexed under its current simplified form (an
			// added or replaced word, or a changed simplified form, with the count the same).
			if (_index == null || _map.Count > _countWhenBuilt || _map.Any(kvp => !string.IsNullOrEmpty(kvp.Value?.SimplifiedValue) &&
				!(_index.TryGetValue(kvp.Value.SimplifiedValue, out var indexed) && indexed.Contains(kvp))))
			{
				Rebuild();
			}
			if (!_index.TryGetValue(simplifiedForm, out var list))
			{
				return Enumerable.Empty<KeyValuePair<string, SpellFixerWord>>();
			}
			// Entries are re-checked against the live store, so stale entries from removed words
			// are dropped without rebuilding.
			return list
				.Where(kvp => _map.TryGetValue(kvp.Key, out var currentValue) && currentValue == kvp.Value)
				.ToList();
		}

		private void Rebuild()
		{
			const int maxRetries = 5;
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					var index = new Dictionary<string, List<KeyValuePair<string, SpellFixerWord>>>(StringComparer.Ordinal);
					// The count is taken before enumeration, so words added during the read
					// trigger a further rebuild on the next call.
					var snapshotCount = _map.Count;
					foreach (var kvp in _map.ToList())
					{
						string simplified = kvp.Value?.SimplifiedValue;
						// Words with no simplified form are never indexed.
						if (string.IsNullOrEmpty(simplified))
							continue;
						if (!index.TryGetValue(simplified, out var list))
						{
							index[simplified] = list = new List<KeyValuePair<string, SpellFixerWord>>();
						}
						list.Add(kvp);
					}
					_index = index;
					_countWhenBuilt = snapshotCount;
					return;
				}
				catch (InvalidOperationException) when (attempt < maxRetries)
				{
					// The store was modified during enumeration. Retry with a fresh snapshot.
					System.Threading.Thread.Sleep(20);
				}
			}
		}
	}
}
