/*
 * Named debug variables that register themselves with DebugConsole when they are built. Each
 * returns its current value boxed as an object through GetValue, and the float, int and bool kinds
 * each hold one settable field.
 */
#nullable enable
public abstract class WatchVar
{
    private string _name = "Default WatchVar";
    
    public WatchVar(string name)
    {
        _name = name;
        // Registration uses the name passed in here, so a later change to Name does not change the
        // key it was registered under.
        DebugConsole.RegisterWatchVar(_name, this);
        
    }
    public string Name { get => _name; set => _name = value; }

    public abstract object GetValue();
}
    



public class WatchFloat : WatchVar
{
    private float _value;
    public float Value { get => _value; set => _value = value; }

    public WatchFloat(string name) : base(name)
    {
    }

    public override object GetValue()
    {
        // Boxes the float on every call.
        return _value;
    }
}

public class WatchInt: WatchVar
{
    private int _value;
    public int Value { get => _value; set => _value = value; }

    public WatchInt(string name) : base(name)
    {
    }

    public override object GetValue()
    {
        return _value;
    }
}

public class WatchBool : WatchVar
{
    private bool _value;
    public bool Value { get => _value; set => _value = value; }

    public WatchBool(string name) : base(name)
    {
    }

    public override object GetValue()
    {
        return _value;
    }
}
