/*
 * A disposable holder that exposes a Unity Texture2D through its texture property.
 */
namespace aux;
using System;
using UnityEngine;

public interface ITextureObject : IDisposable
{
	Texture2D texture { get; }
}
