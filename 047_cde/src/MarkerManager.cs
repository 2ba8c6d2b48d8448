/*
 * Provides two marker managers: MarkerManager adds nothing to its base, while MarkerKeywordManager
 * drops its search cache when the scene's load/unload counter has moved since its last started
 * Start call.
 */
#define UNITY


using amazon.lib;
using ralveto;
using vim;

using UnityEngine;
using UnityEngine.SceneManagement;
using static ralveto.Project.Props5;

public class MarkerManager : amazon.lib.MarkerManagerBase {
}

public class MarkerKeywordManager : MarkerManagerBase {
    int cur_projectState = -1;
    new public bool Start() {
        if (isStarted) {
            if (cur_projectState != SceneBuilder.loadUnloadCounter) {
                cur_projectState = SceneBuilder.loadUnloadCounter;
                CleanCache(); // прибить все надежды на кеширование поиска при первом включении экрана
            }
        }
        return base.Start();
    }
}
