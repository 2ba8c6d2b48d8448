/*
 * Holds one recorded camera sample (time, position, up and forward vectors, field of view) and a
 * double-based mirror of it that is used for JSON.
 */
using UnityEngine;


public class Frame
{
    public double timer;

    //state of camera
    public Vector3 CamPos;
    public Vector3 Up; //look Up
    public Vector3 Forward; // look Left-Right
    public float FOV = -1;
    //cinstructor
    public Frame(double t, Vector3 p, Vector3 up, Vector3 forward, float fov)
    {
        timer = t;
        CamPos = p;
        Up = up;
        Forward = forward;
        FOV = fov;
    }
}

/// <summary>
/// Splits each vector into separate double fields so the JSON mapper can serialize a frame.
/// </summary>
public class FrameJson
{
    public double timer;
    public double camX;
    public double camY;
    public double camZ;
    public double upX;
    public double upY;
    public double upZ;
    public double forwardX;
    public double forwardY;
    public double forwardZ;
    public double fov;
}
