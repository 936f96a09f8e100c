/*
 * Pairs a key with a description for display in selection lists. Equality and ordering look only
 * at the description (Value), while ToString shows both; for example, Value "Red" with Key 3 gives
 * "Red (3)". The operators, Equals and CompareTo all reduce to comparisons of Value.
 */
using System;

namespace SolriNix.Common
{
   // useful for showing elements in combobox by readable identifiers

   public class KeyWithDescription<TKey, TDescription>
      : IComparable
      where TDescription : IComparable
   {
      public KeyWithDescription(TKey key, TDescription value)
      {
         Key = key;
         Value = value;
      }

      public TKey Key { get; set; }

      public TDescription Value { get; set; }

      public static bool operator ==(KeyWithDescription<TKey, TDescription> p1, KeyWithDescription<TKey, TDescription> p2)
      {
         // Two null references are equal, and one null with one non-null are not, so == never
         // dereferences a null.
         if (ReferenceEquals(p1, p2))
         {
            return true;
         }

         if (ReferenceEquals(p1, null) || ReferenceEquals(p2, null))
         {
            return false;
         }

         return p1.Value.Equals(p2.Value);
      }

      public static bool operator !=(KeyWithDescription<TKey, TDescription> p1, KeyWithDescription<TKey, TDescription> p2)
      {
         return !(p1 == p2);
      }

      public static bool operator <(KeyWithDescription<TKey, TDescription> p1, KeyWithDescription<TKey, TDescription> p2)
      {
         return p1.CompareTo(p2) < 0;
      }

      public static bool operator >(KeyWithDescription<TKey, TDescription> p1, KeyWithDescription<TKey, TDescription> p2)
      {
         return p1.CompareTo(p2) > 0;
      }

      public override string ToString()
      {
         return Value + " (" + Key + ")";
      }

      public override bool Equals(object obj)
      {
         var kvp = obj as KeyWithDescription<TKey, TDescription>;
         if (!ReferenceEquals(kvp, null))
         {
            return kvp == this;
         }

         // For an object of another type this falls back to reference equality, which is false.
         return base.Equals(obj);
      }

      public override int GetHashCode()
      {
         // ReSharper disable NonReadonlyMemberInGetHashCode
         return Value.GetHashCode();
         // ReSharper restore NonReadonlyMemberInGetHashCode
      }

      public int CompareTo(object obj)
      {
         // obj must be a KeyWithDescription with the same type arguments. Any other type makes the
         // cast throw InvalidCastException.
         return this.CompareTo((KeyWithDescription<TKey, TDescription>)obj);
      }

      private int CompareTo(KeyWithDescription<TKey, TDescription> other)
      {
         return Value.CompareTo(other.Value);
      }
   }
}
