/*
 * Declares two attributes: one that carries no data, and one that holds a single string key set
 * when it is constructed.
 */
using System;

namespace settings {
    
    public sealed class NonSerializedPropertyAttribute : Attribute { }
    
    public sealed class PlayerPrefsKeyAttribute : Attribute {
        public string Key { get; private set; }
        
        public PlayerPrefsKeyAttribute(string key) {
            Key = key;
        }
    }
}
