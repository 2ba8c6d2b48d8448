/*
 * Holds one language's id, names, reservLanguage value and its key-to-text dictionary.
 */
using System.Collections.Generic;

public class Language
{
    public string id;
    public string name;
    public string shortName;
    public string reservLanguage;

    public bool defaultLan;

    public Dictionary<string, string> dictionary = new Dictionary<string, string>();

    public Language() { }
}
