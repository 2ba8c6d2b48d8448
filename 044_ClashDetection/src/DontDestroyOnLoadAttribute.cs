/*
 * Attribute that keeps one boolean given to its constructor and exposes it read-only through
 * DontDestroy.
 */
using System;

internal class DontDestroyOnLoadAttribute : Attribute
{
    private bool m_dont_destroy_on_load;

    public DontDestroyOnLoadAttribute(bool p_dont_destroy)
    {
        this.m_dont_destroy_on_load = p_dont_destroy;
    }

    public bool DontDestroy {
        get { return this.m_dont_destroy_on_load; }
    }
}
