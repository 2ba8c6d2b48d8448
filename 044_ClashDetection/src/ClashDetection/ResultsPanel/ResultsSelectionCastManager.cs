/*
 * Keeps at most one selection cast per GUID in a static dictionary shared by all callers.
 * CreateCast replaces any existing entry for the key. LoadCastAndRemove applies the stored cast
 * and then discards it, so each cast serves a single restore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel {
    public static class ResultsSelectionCastManager {
        private static Dictionary<Guid, ResultsSelectionCast> dictionary = new Dictionary<Guid, ResultsSelectionCast>();

        public static bool HasCast(Guid guid) {
            return dictionary.ContainsKey(guid);
        }

        public static void CreateCast(Guid guid, float scrollPos, List<ClashBase> presenters) {
            var cast = new ResultsSelectionCast(scrollPos, presenters);
            dictionary[guid] = cast;
        }

        public static void LoadCastAndRemove(Guid guid, List<ClashBase> presenters, out float scrollPos) {
            // Without a stored cast, the scroll output stays at 1.
            scrollPos = 1f;

            if (dictionary.TryGetValue(guid, out ResultsSelectionCast cast)) {
                cast.ApplyToPresenters(presenters);
                scrollPos = cast.NormalizedScrollPosition;
                RemoveCast(guid);
            }
        }

        public static void RemoveCast(Guid guid) {
            dictionary.Remove(guid);
        }

        public static void RemoveAllCasts() {
            dictionary.Clear();
        }
    }
}
