using System;
using UnityEngine;

namespace settings
{
    public enum IglooFOV
    {
        Standard,
        Wide,
        SuperWide,
    }
 
    public enum UIScaleEnum
    {
        None = -1,
        Auto, //Do not edit positions and values of elements
        Standard, //Since everything is originally tuned for standard aka 1080p
        Large, //Quest 3 oriented
    }

    //Actions when using 3dConnexion
    public enum Navigation3dConnexionModeEnum
    {
        Object, //rotation around object
        Camera, //rotation around camera
        Target, //rotation around object rotation y-axis
        Helicopter //Always horizontal view
    }
}
