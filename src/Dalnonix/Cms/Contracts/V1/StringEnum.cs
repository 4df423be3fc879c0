/*
 * Marks a struct as a string-backed enumeration: a fixed set of known string values that can also
 * carry values outside the set.
 */
namespace Dalnonix.Cms.Contracts.V1;

[AttributeUsage(AttributeTargets.Struct)]
public sealed class StringEnumAttribute : Attribute;

public interface IStringEnum<T> where T : struct, IStringEnum<T>
{
    static abstract IList<T> GetValues();

    static abstract bool IsDefined(T value);

    static abstract explicit operator T(string value);
}
