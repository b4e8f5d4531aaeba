// Stand-in for the game server's library: the attribute by which the server finds the classes it
// creates, with only the members that the mod and this stand-in use.
namespace SPTarkov.DI.Annotations;

public enum InjectionType
{
    Singleton,
    Transient,
    Scoped
}

[AttributeUsage(AttributeTargets.Class)]
public class InjectableAttribute(InjectionType injectionType = InjectionType.Singleton) : Attribute
{
    public InjectionType InjectionType { get; } = injectionType;
}
