/*
 * Groups several independent helpers. TaskRunMessage is a value struct with field-by-field
 * equality and a hand-written protobuf codec. Serialize writes numbered fields through
 * SilentOrbit's ProtocolParser, and three Deserialize variants read them back: to end of stream,
 * to a length prefix, or to a byte count the caller gives. The Languages tables feed InitLocale,
 * which picks a culture from a stored language id and installs it on the process and the calling
 * thread. SerialQueue chains jobs so they run one after another, TreeTraverser walks a hierarchy
 * depth-first with enter and leave events, and ClashEntitySlots holds a reusable int list with
 * slot counters that Reset clears.
 */
using ralveto;
using Sentry;
using System.IO;
using System.Buffers;
using Microsoft.IO;
using Scheduler.Library;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using SilentOrbit.ProtocolBuffers;
using System;

namespace Scheduler
{
namespace Library
{
namespace Wrappers
{
// This is meant for developers to spot all "not implemented" stub functions
public static class  NotImplementedFeature
{
    /// <summary>
    /// Returns defaultValue exactly as passed, including null for reference types, so a stub can
    /// produce its placeholder result in a single expression.
    /// </summary>
    public static T WithDefault<T>(T defaultValue)
    {
        return defaultValue;
    }

    public static void ThrowInDebug()
    {
        WithDefault<object>(null);
    }
}
}
}
}

namespace Scheduler.Proto 
{
/// <summary>
/// Being a struct, default(TaskRunMessage) has null strings, DateTime.MinValue for When and the
/// zero value of MessageLevel for Level; copies are independent values.
/// </summary>
public struct TaskRunMessage
{
    public string Uuid { get; set; }

    public string TaskRunUuid { get; set; }

    public System.DateTime When { get; set; }

    public ralveto.MessageLevel Level { get; set; }

    public string Message { get; set; }

    public string Description { get; set; }


    /// <summary>
    /// Info, Warning and Error only fix the level and forward to New, so every factory-made message
    /// gets its own Uuid and timestamp.
    /// </summary>
    public static TaskRunMessage Info(string taskRunUuid, string message, string description = null)
        => New(ralveto.MessageLevel.Info, taskRunUuid, message, description);

    public static TaskRunMessage Warning(string taskRunUuid, string message, string description = null)
        => New(ralveto.MessageLevel.Warning, taskRunUuid, message, description);

    public static TaskRunMessage Error(string taskRunUuid, string message, string description = null)
        => New(ralveto.MessageLevel.Error, taskRunUuid, message, description);

    /// <summary>
    /// Uuid is a fresh Guid in its default hyphenated 36-character text form, and When is the local
    /// clock at creation; description may stay null, and Serialize then omits it.
    /// </summary>
    public static TaskRunMessage New(
        ralveto.MessageLevel level,
        string taskRunUuid, string message, string description = null)
        => new TaskRunMessage {
          Uuid = System.Guid.NewGuid().ToString(),
          When = System.DateTime.Now,
          TaskRunUuid = taskRunUuid,
          Level = level,
          Message = message,
          Description = description
        };

    /// <summary>
    /// Resolves to the strongly typed Equals below, so the struct is compared without boxing and by
    /// the same six fields.
    /// </summary>
    public bool IsCloudEquals(in TaskRunMessage cloud) => Equals(cloud);

    /// <summary>
    /// A null or any object that is not a TaskRunMessage yields false; a boxed TaskRunMessage is
    /// unboxed and compared field by field.
    /// </summary>
    public override bool Equals(object obj)
        => obj is TaskRunMessage m ? Equals(m) : false;

    /// <summary>
    /// The static string.Equals compares ordinally and treats two nulls as equal. DateTime ==
    /// compares ticks only, so the same instant stamped as local and as UTC counts as equal only if
    /// the tick counts match.
    /// </summary>
    public bool Equals(TaskRunMessage other)
    {
        return
            string.Equals(Uuid, other.Uuid) &&
            string.Equals(TaskRunUuid, other.TaskRunUuid) &&
               When == other.When &&
              Level == other.Level &&
            string.Equals(Message, other.Message) &&
            string.Equals(Description, other.Description);
    }

    public static bool operator ==(TaskRunMessage left, TaskRunMessage right)
        => left.Equals(right);

    public static bool operator !=(TaskRunMessage left, TaskRunMessage right)
        => !(left == right);

    /// <summary>
    /// Feeds the same six fields that Equals compares, in the same order, so two values Equals
    /// accepts give identical inputs to the hash state.
    /// </summary>
    public override int GetHashCode()
    {
        var s = vim.Hash.Reset32(0u);
        s.Update(Uuid);
        s.Update(TaskRunUuid);
        s.Update(When);
        // Level goes in as its underlying int so the enum hashes like its numeric value.
        s.Update((int)Level);
        s.Update(Message);
        s.Update(Description);
        return (int)s.Get();
    }

    /// <summary>
    /// Reads keys until ReadByte reports end of stream, so the whole remaining stream is treated as
    /// one message.
    /// </summary>
    public static TaskRunMessage Deserialize(Stream stream)
    {
        var instance = new TaskRunMessage();
        Deserialize(stream, ref instance);
        return instance;
    }

    /// <summary>
    /// Expects a varint byte-length prefix before the fields, the framing to use when several
    /// messages share one stream.
    /// </summary>
    public static TaskRunMessage DeserializeLengthDelimited(Stream stream)
    {
        var instance = new TaskRunMessage();
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
    }

    /// <summary>
    /// Reads exactly length bytes from the current position, for callers that already know the
    /// message size.
    /// </summary>
    public static TaskRunMessage DeserializeLength(Stream stream, int length)
    {
        var instance = new TaskRunMessage();
        DeserializeLength(stream, length, ref instance);
        return instance;
    }

    /// <summary>
    /// Wrapping the buffer in a MemoryStream makes its end the end of the message.
    /// </summary>
    public static TaskRunMessage Deserialize(byte[] buffer)
    {
        var instance = new TaskRunMessage();
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, ref instance);
        return instance;
    }

    /// <summary>
    /// Fields absent from buffer keep the values instance already held, except Level, which
    /// Deserialize resets to Debug first.
    /// </summary>
    public static TaskRunMessage Deserialize(byte[] buffer, ref TaskRunMessage instance)
    {
        using (var ms = new MemoryStream(buffer))
            Deserialize(ms, ref instance);
        return instance;
    }

    public static TaskRunMessage Deserialize(Stream stream, ref TaskRunMessage instance)
    {
        // Resetting Level here means a message with no field 4 decodes as Debug instead of keeping
        // an earlier level; the other fields are not reset.
        instance.Level = MessageLevel.Debug;
        while (true)
        {
            // A clean end of stream between fields is the normal stop, so an empty stream yields
            // instance unchanged apart from Level.
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;

            // Each case is a one-byte protobuf key, field number shifted left by three plus wire
            // type: 10 is field 1 length-delimited, 24 is field 3 varint, 32 is field 4 varint, 50
            // is field 6 length-delimited.
            switch (keyByte)
            {
                case 10:
                    instance.Uuid = ProtocolParser.ReadString(stream);
                    break;
                case 18:
                    instance.TaskRunUuid = ProtocolParser.ReadString(stream);
                    break;
                case 24:
                    // Field 3 holds the timestamp and is read through ProtocolParser's UTC date
                    // reader.
                    instance.When = ProtocolParser.ReadDateTimeUtc(stream);
                    break;
                case 32:
                    // The varint is cast straight to MessageLevel, so a number with no named
                    // member still decodes into Level.
                    instance.Level = (MessageLevel) ProtocolParser.ReadUInt64(stream);
                    break;
                case 42:
                    instance.Message = ProtocolParser.ReadString(stream);
                    break;
                case 50:
                    instance.Description = ProtocolParser.ReadString(stream);
                    break;
                default:
                    // ReadKey starts from the byte already consumed and reads any further key
                    // bytes, so keys of field numbers needing more than one byte decode too.
                    Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                    switch (key.Field)
                    {
                        case 0:
                            // Field number 0 never appears in valid protobuf data, so reaching it
                            // means the stream is misaligned and decoding stops with an exception.
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                    // Any other field number is skipped by its wire type, so data written with
                    // extra fields still loads.
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }
        return instance;
    }

    public static TaskRunMessage DeserializeLengthDelimited(Stream stream, ref TaskRunMessage instance)
    {
        instance.Level = MessageLevel.Debug;
        // The prefix is turned into an absolute end offset: a prefix of 20 read when Position
        // reaches 1 gives pos 21. The stream must support Position.
        long pos = (long) ProtocolParser.ReadUInt32(stream);
        pos += stream.Position;
        while (true)
        {
            if (stream.Position < pos)
            {
                int keyByte = stream.ReadByte();
                // Running out of bytes before the end offset throws rather than returning a
                // partial message.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Uuid = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.TaskRunUuid = ProtocolParser.ReadString(stream);
                        break;
                    case 24:
                        instance.When = ProtocolParser.ReadDateTimeUtc(stream);
                        break;
                    case 32:
                        instance.Level = (MessageLevel) ProtocolParser.ReadUInt64(stream);
                        break;
                    case 42:
                        instance.Message = ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        instance.Description = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        // continue and break both loop back here, because the switch is the last
                        // statement in the loop body.
                        continue;
                }
            }
            else
            {
                // Stopping exactly on pos is success; landing beyond it means a field ran across
                // the declared boundary, and that throws.
                if (stream.Position == pos)
                    break;
                throw new System.InvalidOperationException("Read past max limit");
            }
        }
        return instance;
    }

    public static TaskRunMessage DeserializeLength(Stream stream, int length, ref TaskRunMessage instance)
    {
        instance.Level = MessageLevel.Debug;
        // The end offset is measured from the current position: at Position 100 with length 30,
        // reading stops at 130.
        long pos = stream.Position + (long)length;
        while (true)
        {
            if (stream.Position < pos)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Uuid = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.TaskRunUuid = ProtocolParser.ReadString(stream);
                        break;
                    case 24:
                        instance.When = ProtocolParser.ReadDateTimeUtc(stream);
                        break;
                    case 32:
                        instance.Level = (MessageLevel) ProtocolParser.ReadUInt64(stream);
                        break;
                    case 42:
                        instance.Message = ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        instance.Description = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            else
            {
                if (stream.Position == pos)
                    break;
                throw new System.InvalidOperationException("Read past max limit");
            }
        }
        return instance;
    }

    /// <summary>
    /// Writes fields 1 to 6 in order with no length prefix, so the bytes match Deserialize(Stream)
    /// or Deserialize(byte[]), or DeserializeLength with the written byte count. When and Level are
    /// always written.
    /// </summary>
    public static void Serialize(Stream stream, TaskRunMessage instance)
    {
        // Null strings are skipped entirely, and a reader then leaves the matching property as it
        // was.
        if (instance.Uuid != null)
        {
            stream.WriteByte(10);
            ProtocolParser.WriteString(stream, instance.Uuid);
        }
        if (instance.TaskRunUuid != null)
        {
            stream.WriteByte(18);
            ProtocolParser.WriteString(stream, instance.TaskRunUuid);
        }
        stream.WriteByte(24);
        ProtocolParser.WriteDateTimeUtc(stream, instance.When);
        stream.WriteByte(32);
        ProtocolParser.WriteUInt64(stream, (ulong) instance.Level);
        if (instance.Message != null)
        {
            stream.WriteByte(42);
            ProtocolParser.WriteString(stream, instance.Message);
        }
        // A null Description ends the method early, which is the same as skipping the last field.
        if (instance.Description == null)
            return;
        stream.WriteByte(50);
        ProtocolParser.WriteString(stream, instance.Description);
    }

    public static byte[] SerializeToBytes(TaskRunMessage instance)
    {
        // The stream comes from ProtocolParser's shared recyclable pool, and the using block hands
        // it back.
        using (RecyclableMemoryStream stream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(stream, instance);
            // ToArray copies the written bytes into a new array, so the result stays valid after
            // the pooled stream is returned.
            return stream.ToArray();
        }
    }
}
}
namespace Scheduler.Library
{

/// <summary>
/// Используется для локализованных строк, чтобы исключить пропуск какой-либо строки и
///  не экранировать все строки руками (в значении "защитить от перевода строкой)
/// </summary>
public record LocalizedString(string Value) : ILocalizedString
{
    /// <summary>
    /// Shared instance wrapping string.Empty; records compare by Value, so any LocalizedString of
    /// an empty string equals it.
    /// </summary>
    public static readonly LocalizedString Empty = new LocalizedString(string.Empty);

    /// <summary>
    /// Hands out Value directly, so a LocalizedString can be passed wherever a string is expected;
    /// the instance must not be null.
    /// </summary>
    public static implicit operator string(LocalizedString localizedString) => localizedString.Value;

    public override string ToString()
    {
        // Returning this goes through the implicit conversion, so ToString gives the bare Value
        // instead of the record's generated property listing.
        return this;
    }
}

public static class LocalizationStringExtensions
{
    [Obsolete("Подлежит переводу через PellaTia")]
    public static LocalizedString LocalizeLater(this string value, string comment = null)
    {
        return new LocalizedString(value);
    }
}

}

namespace Evvirel
{

using System.Runtime.InteropServices;
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

/// <summary>
/// All properties are init-only, so a Language is fixed once its initializer runs; string
/// properties left unset read as empty strings, not null.
/// </summary>
public class Language
{
    public LanguageId LanguageId { get; init; }

    /// <summary> DO NOT USE THIS! USE PellaTia API INSTEAD! </summary>
    public string DisplayName { get; init; } = String.Empty;

    /// <summary> DO NOT USE THIS! USE PellaTia API INSTEAD! </summary>
    public string CultureId { get; init; } = String.Empty;

    /// <summary> DO NOT USE THIS! USE PellaTia API INSTEAD! </summary>
    public string ShortId { get; init; } = String.Empty;

    /// <summary> DO NOT USE THIS! USE PellaTia API INSTEAD! </summary>
    public string ViewerLocale { get; init; } = String.Empty;
}

/// <summary>
/// Static fields initialize in textual order, so the language instances must stay above Default and
/// the dictionaries, which would otherwise capture nulls.
/// </summary>
public static class Languages
{
    public static readonly Language ChineseSimplified = new Language {
        LanguageId = LanguageId.ChineseSimplified,
        DisplayName = "简体中文",
        CultureId = "zh-Hans",
        ShortId = "cn",
        ViewerLocale = "zh-Hans",
    };

    /// <summary>
    /// Only the id and display name are set here, so CultureId, ShortId and ViewerLocale stay
    /// empty; the same holds for Italian, Korean, Czech and Polish.
    /// </summary>
    public static readonly Language ChineseTraditional = new Language {
        LanguageId = LanguageId.ChineseTraditional,
        DisplayName = "繁體中文",
    };

    public static readonly Language EnglishUSA = new Language {
        LanguageId = LanguageId.EnglishUSA,
        DisplayName = "English - United States",
        CultureId = "en-US",
        ShortId = "en",
        ViewerLocale = "en",
    };

    public static readonly Language EnglishGB = new Language {
        LanguageId = LanguageId.EnglishGB,
        DisplayName = "English - United Kingdom",
        CultureId = "en-GB",
    };

    public static readonly Language German = new Language {
        LanguageId = LanguageId.German,
        DisplayName = "Deutsch",
        CultureId = "de-DE",
        ShortId = "de",
        ViewerLocale = "de",
    };

    public static readonly Language French = new Language {
        LanguageId = LanguageId.French,
        DisplayName = "Français",
        CultureId = "fr-FR",
        ShortId = "fr",
        ViewerLocale = "fr",
    };

    public static readonly Language Japanese = new Language {
        LanguageId = LanguageId.Japanese,
        DisplayName = "日本語",
        CultureId = "ja-JP",
        ShortId = "jp",
        ViewerLocale = "ja",
    };

    public static readonly Language BrazilianPortuguese = new Language {
        LanguageId = LanguageId.BrazilianPortuguese,
        DisplayName = "Português - Brasil",
        CultureId = "pt-BR",
        ShortId = "pt",
        ViewerLocale = "pt-BR",
    };

    public static readonly Language Russian = new Language {
        LanguageId = LanguageId.Russian,
        DisplayName = "Русский",
        CultureId = "ru-RU",
        ShortId = "ru",
        ViewerLocale = "ru",
    };

    public static readonly Language Spanish = new Language {
        LanguageId = LanguageId.Spanish,
        DisplayName = "Español",
        CultureId = "es-ES",
        ShortId = "es",
        ViewerLocale = "es",
    };

    public static readonly Language Italian = new Language {
        LanguageId = LanguageId.Italian,
        DisplayName = "Italiano",
    };

    public static readonly Language Korean = new Language {
        LanguageId = LanguageId.Korean,
        DisplayName = "한국어",
    };

    public static readonly Language Czech = new Language {
        LanguageId = LanguageId.Czech,
        DisplayName = "Čeština",
    };

    public static readonly Language Polish = new Language {
        LanguageId = LanguageId.Polish,
        DisplayName = "Polski",
    };

    /// <summary>
    /// Default refers to the very same instance as EnglishUSA, so reference comparisons between
    /// them succeed.
    /// </summary>
    public static readonly Language Default = EnglishUSA;

    // The viewer's spell checker with no language chosen for it (its preferences show it as "Auto").
    public static readonly Language SpellCheckerDisabled = new Language { LanguageId = LanguageId.None };

    /// <summary>
    /// Covers all fourteen named languages with uppercase three-letter codes; LanguageId.None has
    /// no entry, so TryGetValue fails for it.
    /// </summary>
    public static readonly IReadOnlyDictionary<LanguageId, string> LanguageToRevitIdDictionary = new Dictionary<LanguageId, string>() {
        [LanguageId.ChineseSimplified]    = "CHS",
        [LanguageId.ChineseTraditional]   = "CHT",
        [LanguageId.EnglishUSA]           = "ENU",
        [LanguageId.EnglishGB]            = "ENG",
        [LanguageId.German]               = "DEU",
        [LanguageId.French]               = "FRA",
        [LanguageId.Japanese]             = "JPN",
        [LanguageId.BrazilianPortuguese]  = "PTB",
        [LanguageId.Russian]              = "RUS",
        [LanguageId.Spanish]              = "ESP",
        [LanguageId.Italian]              = "ITA",
        [LanguageId.Korean]               = "KOR",
        [LanguageId.Czech]                = "CSY",
        [LanguageId.Polish]               = "PLK",
    };

    /// <summary>
    /// Maps each of the fourteen named ids to its shared instance; LanguageId.None is absent here
    /// as well.
    /// </summary>
    public static readonly IReadOnlyDictionary<LanguageId, Language> LanguageIdToLanguageDictionary =new Dictionary<LanguageId, Language>() {
        [LanguageId.ChineseSimplified]    = ChineseSimplified,
        [LanguageId.ChineseTraditional]   = ChineseTraditional,
        [LanguageId.EnglishUSA]           = EnglishUSA,
        [LanguageId.EnglishGB]            = EnglishGB,
        [LanguageId.German]               = German,
        [LanguageId.French]               = French,
        [LanguageId.Japanese]             = Japanese,
        [LanguageId.BrazilianPortuguese]  = BrazilianPortuguese,
        [LanguageId.Russian]              = Russian,
        [LanguageId.Spanish]              = Spanish,
        [LanguageId.Italian]              = Italian,
        [LanguageId.Korean]               = Korean,
        [LanguageId.Czech]                = Czech,
        [LanguageId.Polish]               = Polish,
    };

    /// <summary>
    /// Eight languages, each with a non-empty CultureId, which InitLocale depends on; an id outside
    /// this set, such as EnglishGB or Korean, makes InitLocale fall back to Default.
    /// </summary>
    public static readonly IReadOnlyDictionary<LanguageId, Language> ViewerLocalized = new Dictionary<LanguageId, Language>() {
        [LanguageId.ChineseSimplified]    = ChineseSimplified,
        [LanguageId.EnglishUSA]           = EnglishUSA,
        [LanguageId.French]               = French,
        [LanguageId.German]               = German,
        [LanguageId.Japanese]             = Japanese,
        [LanguageId.BrazilianPortuguese]  = BrazilianPortuguese,
        [LanguageId.Russian]              = Russian,
        [LanguageId.Spanish]              = Spanish,
    };

    public static Language GetLanguageFromTeklaId(string language)
        => language switch {
            "chs" => ChineseSimplified,
            "cht" => ChineseTraditional,
            "enu" => EnglishUSA,
            "deu" => German,
            "fra" => French,
            "jpn" => Japanese,
            "ptb" => BrazilianPortuguese,
            "rus" => Russian,
            "esp" => Spanish,
            "ita" => Italian,
            "kor" => Korean,
            "csy" => Czech,
            "plk" => Polish,
            _ => EnglishUSA,
        };

    /// <summary>
    /// Null until InitLocale or the setter stores a culture.
    /// </summary>
    private static System.Globalization.CultureInfo? _originalSystemCulture;

    // main code could change 'CultureInfo.CurrentCulture`, so we store and return original value
    public static CultureInfo OriginalSystemCulture {
        // Before a culture is stored, this returns whatever is current at the time of the call,
        // which may already be a culture SetLocale installed.
        get => _originalSystemCulture ?? CultureInfo.CurrentCulture;
        set => _originalSystemCulture = value;
    }

    public static LanguageId CurrentEvvirelLanguage {
        get {
            // A missing value gives Default's id. A stored number is cast to LanguageId as is, so
            // a value with no table entry comes back unchanged and InitLocale then falls back to
            // Default.
            var currentLanguageNullable = ralveto.Utils.RegGetDword(string.Empty, "CurrentLanguage_h413354046");
            return currentLanguageNullable.HasValue ? (LanguageId)currentLanguageNullable.Value : Default.LanguageId;
        }
    }

    public static void InitLocale(bool keepOriginalTimeFormat = false)
    {
        // Captures the culture only on the first call, so later calls keep the pre-change culture
        // instead of one an earlier SetLocale installed.
        if (_originalSystemCulture == null)
            _originalSystemCulture = CultureInfo.CurrentCulture;

        // When the id is absent, TryGetValue leaves lang null, and the next line falls back to
        // Default's "en-US".
        ViewerLocalized.TryGetValue(CurrentEvvirelLanguage, out var lang);
        var cultureId = lang?.CultureId ?? Default.CultureId;

        SetLocale(cultureId, keepOriginalTimeFormat);
    }

    public static void SetLocale(string cultureId, bool keepOriginalTimeFormat = false)
    {
        // Logs the old culture, the requested one and the flag before switching.
        amazon.lib.Log.Write($"{nameof(SetLocale)}: {CultureInfo.CurrentCulture} > {cultureId}; {nameof(keepOriginalTimeFormat)} = {keepOriginalTimeFormat}");
        // CreateSpecificCulture turns a neutral name into a specific culture and throws
        // CultureNotFoundException for an unknown name; the result is writable, so its
        // DateTimeFormat can be replaced.
        var culture = CultureInfo.CreateSpecificCulture(cultureId);
        // The flag only works once an original culture has been captured; called before InitLocale
        // or the setter, SetLocale ignores it.
        if (keepOriginalTimeFormat && _originalSystemCulture != null)
            culture.DateTimeFormat = OriginalSystemCulture.DateTimeFormat;

        // The default properties cover threads whose culture was never set explicitly; the two
        // lines after them apply the change to the calling thread itself.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
    }
}

public static class Revision
{
    public static string revisionN    { get; set; } = "41256";
    public static string revisionHash { get; set; } = "b59e78d5aea1e5bbb1ea770a48efa24e60cee7e1";
}

/// <summary>
/// Runs jobs one at a time in the order they are enqueued by chaining each onto the previously
/// returned task. Continuations use default options, so a job runs even if the one before it
/// faulted or was cancelled, and the failure stays in that earlier task.
/// </summary>
public class SerialQueue
{
    public System.Threading.Tasks.Task Enqueue(System.Action action)
    {
        bool lockTaken = false;
        try {
            // The lock makes reading and replacing the tail one step, so two concurrent calls
            // cannot chain onto the same predecessor and run in parallel.
            _spinLock.Enter(ref lockTaken);

            System.Threading.Tasks.Task task;
            // With no live tail (none set yet, or the weakly held task already collected), the job
            // starts through Task.Run with nothing to wait for.
            if(_lastTask.TryGetTarget(out var lastTask)) {
                // ExecuteSynchronously lets the job run on the thread that completes the previous
                // task instead of being queued again.
                task = lastTask.ContinueWith(_ => action(), System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
            }
            else
                task = System.Threading.Tasks.Task.Run(action);
            _lastTask.SetTarget(task);
            return task;
        }
        finally {
            if(lockTaken)
                _spinLock.Exit();
        }
    }

    /// <summary>
    /// A continuation on the non-generic tail returns Task&lt;T&gt;, so the result flows to the
    /// caller while the queue keeps only the untyped task.
    /// </summary>
    public System.Threading.Tasks.Task<T> Enqueue<T>(System.Func<T> function)
    {
        bool lockTaken = false;
        try {
            _spinLock.Enter(ref lockTaken);

            System.Threading.Tasks.Task<T> task;
            if(_lastTask.TryGetTarget(out var lastTask)) {
                task = lastTask.ContinueWith(_ => function(), System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
            }
            else
                task = System.Threading.Tasks.Task.Run(function);
            _lastTask.SetTarget(task);
            return task;
        }
        finally {
            if(lockTaken)
                _spinLock.Exit();
        }
    }

    public System.Threading.Tasks.Task Enqueue(System.Func<System.Threading.Tasks.Task> asyncAction)
    {
        bool lockTaken = false;
        try {
            _spinLock.Enter(ref lockTaken);

            System.Threading.Tasks.Task task;
            if(_lastTask.TryGetTarget(out var lastTask)) {
                // ContinueWith yields a task of a task; Unwrap makes the new tail finish when the
                // async work finishes, so the next job waits for the whole operation rather than
                // just its start.
                task = lastTask.ContinueWith(_ => asyncAction(), System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously).Unwrap();
            }
            else
                task = System.Threading.Tasks.Task.Run(asyncAction);
            _lastTask.SetTarget(task);
            return task;
        }
        finally {
            if(lockTaken)
                _spinLock.Exit();
        }
    }

    public System.Threading.Tasks.Task<T> Enqueue<T>(System.Func<System.Threading.Tasks.Task<T>> asyncFunction)
    {
        bool lockTaken = false;
        try {
            _spinLock.Enter(ref lockTaken);

            System.Threading.Tasks.Task<T> task;
            if(_lastTask.TryGetTarget(out var lastTask)) {
                task = lastTask.ContinueWith(_ => asyncFunction(), System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously).Unwrap();
            }
            else
                task = System.Threading.Tasks.Task.Run(asyncFunction);
            _lastTask.SetTarget(task);
            return task;
        }
        finally {
            if (lockTaken)
                _spinLock.Exit();
        }
    }

    /// <summary>
    /// Returns the current tail, which completes only after every job enqueued before this call has
    /// finished; jobs added later are not covered, and its outcome reflects only the last job.
    /// </summary>
    public System.Threading.Tasks.Task WaitAsync()
    {
        bool lockTaken = false;
        try {
            _spinLock.Enter(ref lockTaken);

            if(_lastTask.TryGetTarget(out var lastTask)) {
                return lastTask;
            }
            else
                return System.Threading.Tasks.Task.CompletedTask;
        }
        finally {
            if (lockTaken)
                _spinLock.Exit();
        }
    }

    /// <summary>
    /// SpinLock is a mutable struct, so this field must not be readonly, or Enter and Exit would
    /// work on copies. Owner tracking is off, so the lock is not reentrant.
    /// </summary>
    private System.Threading.SpinLock         _spinLock = new System.Threading.SpinLock(false);
    /// <summary>
    /// Holds the tail weakly, so the queue itself does not keep finished tasks alive.
    /// </summary>
    private readonly System.WeakReference<System.Threading.Tasks.Task> _lastTask = new System.WeakReference<System.Threading.Tasks.Task>(null);
}

/// <summary>
/// Walks a hierarchy depth-first with an explicit stack of child enumerators, so deep trees do not
/// consume call-stack depth. Each node whose enter check passes later gets exactly one OnNodeLeave,
/// after all its descendants.
/// </summary>
public abstract class TreeTraverser<T>
{
    /// <summary>
    /// Returning false skips that node's children and its OnNodeLeave; with several handlers, the
    /// result of the last one decides.
    /// </summary>
    public event System.Predicate<T>? OnNodeEnter;
    public event Action? OnNodeLeave;

    //<summary>Returns the child nodes of the specified node.</summary>
    protected abstract IEnumerable<T> GetChildren(T item);

    /// <summary>Enumerates a hierarchy of items based on a single item.</summary>
    protected static IEnumerable<T> Yield(T item)
    {
        // Lets a subclass pass a single root to the sequence constructor, so the root itself is
        // entered and left.
        yield return item;
    }


    /// <summary>
    /// Nodes in source are visited as top-level nodes themselves.
    /// </summary>
    protected TreeTraverser(IEnumerable<T> source)
    {
        _source = source;
    }

    /// <summary>
    /// The root itself is never entered; the walk starts with GetChildren of rootObject.
    /// </summary>
    protected TreeTraverser(T rootObject)
    {
        _rootObject = rootObject;
    }

    public void Traverse(Func<bool>? isStoppedFunc = null)
        => TraverseImpl(isStoppedFunc);

    private void TraverseImpl(Func<bool>? isStoppedFunc)
    {
        var stack = new Stack<IEnumerator<T>>();
        // GetChildren is called here rather than in the constructor, so derived state set after
        // base construction is ready. Exactly one of the two fields is set.
        var first = (_source ?? GetChildren(_rootObject)).GetEnumerator();
        stack.Push(first);

        while (stack.Count > 0) {
            var top = stack.Peek();
            if (top.MoveNext()) {
                // Checked before each node is entered; a stop returns at once, so the OnNodeLeave
                // calls still pending for entered ancestors are not raised.
                if (isStoppedFunc?.Invoke() == true)
                    return;

                var current = top.Current;
                // With no handler attached, every node is entered.
                var enter = OnNodeEnter?.Invoke(current) ?? true;
                if (enter) {
                    var children = GetChildren(current);
                    // The child enumerator becomes the new top, so the whole subtree is visited
                    // before the next sibling.
                    stack.Push(children.GetEnumerator());
                }
            }
            else {
                var item = stack.Pop();
                // The first enumerator holds the top-level nodes and belongs to no entered node,
                // so popping it raises no leave; a popped child enumerator closes the node that
                // pushed it.
                if(item != first) // not first top-level element
                    OnNodeLeave?.Invoke();
                item.Dispose();
            }
        }
    }

    private readonly IEnumerable<T>? _source;
    private readonly T? _rootObject;
}

}

namespace Evvirel.Clashes
{

using System.Collections.Generic;

/// <summary>
/// Mutable struct holding a list reference: copies share the same entities_cache, so a Reset
/// through one copy clears the list seen by all of them.
/// </summary>
public struct ClashEntitySlots
{
    public struct Slot { public int offset; public int count; }

    /// <summary>
    /// Empties the list and zeroes the four slot counts but keeps slot offsets and both factory
    /// ids; entities_cache must already be allocated.
    /// </summary>
    public void Reset()
    {
        this.entities_cache.Clear();

        this.firstObjectSlotA.count = 0;
        this.firstObjectSlotB.count = 0;

        this.geometrySlotA.count = 0;
        this.geometrySlotB.count = 0;
    }

    /// <summary>
    /// Unlike default(ClashEntitySlots), this constructor allocates entities_cache with room for
    /// four ints, which Reset requires.
    /// </summary>
    public ClashEntitySlots(int unused)
    {
        entities_cache = new List<int>(4);
        factoryIdA     = 0;
        factoryIdB     = 0;

        firstObjectSlotA = default;
        firstObjectSlotB = default;
        geometrySlotA    = default;
        geometrySlotB    = default;
    }

    public List<int> entities_cache;
    public int       factoryIdA;
    public int       factoryIdB;

    public Slot firstObjectSlotA;
    public Slot firstObjectSlotB;
    public Slot geometrySlotA;
    public Slot geometrySlotB;
}

}
