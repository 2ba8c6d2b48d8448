// Stand-in for the Standard Assets water base component (WaterBase), which the water displacement
// scripts require on their GameObject; it only marks the object as water here.
using UnityEngine;

public class WaterBase : MonoBehaviour
{
}
