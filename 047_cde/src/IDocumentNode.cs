/*
 * Document tree node with a folder flag, a name and a string-keyed description.
 */
using System.Collections.Generic;
using vim;

public interface IDocumentNode
{
    bool isFolder { get; }
    string name { get; }
    Dictionary<string,string> description { get; } 
}
