/*
 * A spawnable view with its GameObject, positioning, and hooks after spawn, before release, and
 * for recycling.
 */
using UnityEngine;

namespace ui6
{
    public interface IViewPrefab
    {
        public GameObject GAME_OBJ { get; }
        public void SetPosition(float x, float y);
        public void AfterSpawn();
        public void BeforeRelease();
        public void CallRecycle();
    }
}
