/*
 * A readable and writable value, for example one setting.
 */
namespace SolriNix.Public.Basics
{
    public interface IGenericValueProperty<T>
    {
        T Value { get; set; }
    }
}
