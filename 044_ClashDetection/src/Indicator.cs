/*
 * Animates an iGUIImage by cycling it through a texture array over time. It disables itself when
 * no image component is found.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(iGUI.iGUIImage))]
public class Indicator : MonoBehaviour {

	private iGUI.iGUIImage image;

	public float frequency = 0.5f;
	public Texture[] textures;

	int currentIndex = -1;
	
	void Awake() {
		currentIndex = 0;
		image = GetComponent<iGUI.iGUIImage>();
		enabled = image != null;
	}
	

	void Update () {
		// Mathf.Repeat wraps into [0, Length-1) and Convert rounds to the nearest index. With 3
		// textures, frequency 0.5 and time 3, 1.5 rounds to 2.
		var index = Convert.ToInt32(Mathf.Repeat(Time.time * frequency, textures.Length - 1)); 

		if(currentIndex != index) {
			currentIndex = index;
			setTexture(currentIndex);
		}
	}

	void setTexture(int index) {
		if(index < textures.Length) {
			image.image = textures[index];
		}
	}
}
