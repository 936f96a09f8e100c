/*
 * A contract for turning any enum value into a display string.
 */
using System;

namespace SolriNix.Common
{
    public interface IEnumTranslator
    {
        string Translate(Enum value);
    }
}
