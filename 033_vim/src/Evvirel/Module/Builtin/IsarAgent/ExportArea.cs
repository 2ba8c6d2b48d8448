namespace Evvirel.Module.Builtin.IsarAgent
{
}
