namespace Evvirel.Clashes
{
}
