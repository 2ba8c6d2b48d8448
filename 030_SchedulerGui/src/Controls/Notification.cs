/*
 * Holds one message and its severity Level for the notification centre. Each instance gets its own
 * random Uuid, so Equals and GetHashCode match only the same notification, while SameAs compares
 * content alone.
 */
using System;
using System.Runtime.CompilerServices;
using ralveto;

namespace Scheduler.Gui.Controls;

public class Notification : IEquatable<Notification>
{
    public Guid Uuid { get; } = Guid.NewGuid();

    public string Message { get; init; }

    /// <summary>
    /// Ignores Uuid, so two notifications created separately with the same Message and Level count
    /// as the same; this instance's Message must not be null.
    /// </summary>
    public bool SameAs(Notification other)
    {
        return Message.Equals(other.Message) && Level == other.Level;
    }

    public bool Equals(Notification? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Uuid.Equals(other.Uuid) && Message.Equals(other.Message) && Level == other.Level;
    }

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((Notification) obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Uuid, Message, (int) Level);
    }

    public MessageLevel Level { get; init; } = MessageLevel.Info;
}
