/*
 * Value is true when either the normal state or the forced state is on; each setter stores its
 * flag and recomputes Value.
 */
using ralveto;
using static ralveto.Project.Props5;

using amazon.lib;

using aux;
using iGUI;
using ui5;
using Object = UnityEngine.Object;

namespace Properties {
  internal class NothigSelectedState : EventedProperty<bool> {
    public void SetState(bool value) {
      isOn = value;
      this.Refresh();
    }
    public void SetForcedState(bool value) {
      forceEnabled = value;
      this.Refresh();
    }

    private void Refresh() {
      this.Value = this.isOn || this.forceEnabled;
    }

    bool isOn;
    bool forceEnabled;
  }

}
