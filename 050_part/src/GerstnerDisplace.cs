/*
 * Inherits the displacement keyword switching from Displace unchanged and adds nothing of its own.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent (typeof(WaterBase))]
public class GerstnerDisplace : Displace {
}
