namespace NwExchange {
    using System.Xml.Serialization;
}
