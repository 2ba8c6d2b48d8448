// Written from its callers: a date that is fixed (AbsoluteDateData) or counted from today (DerivativeDateData).
global using IDateData = Date.IDateData;
using System;
using Newtonsoft.Json;

namespace Date
{
    public interface IDateData
    {
        DateTime Value { get; }
        bool IsSame(IDateData other);
        DateTime AddUnit(int amount);
        void Serializer(JsonWriter writer);
    }
}
