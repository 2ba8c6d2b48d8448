/*
 * Plain data for one project revision. Number starts at -1 and author at a new Author, so a fresh
 * instance has a non-null author until it is reassigned.
 */
namespace amazon.lib;

using System;
using System.Text.Json;
using ralveto.Utility;
using amazon;
using vim;

public class ProjectRevision
{
    public int               number = -1;
    public Author            author = new Author();
    public DateTime          date;
    public string            description;
    public RevisionDesc4     desc4;
    public string            projectVersion;
}
