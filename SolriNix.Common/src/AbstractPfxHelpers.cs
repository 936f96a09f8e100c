/*
 * Flattens an exception into a sequence: the exception itself, then, for an AggregateException,
 * each inner exception followed depth-first by its own descendants. For any other exception only
 * its direct InnerException follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolriNix.Common
{
   public static class AbstractPfxHelpers
   {
      public static IEnumerable<Exception> GetFlattenedOut(Exception ex)
      {
         return (new [] { ex }).Concat(GetInnerExceptionsIfAggregateException(ex));
      }

      public static IEnumerable<Exception> GetInnerExceptionsIfAggregateException(this Exception ex)
      {
        AggregateException aggregateException = ex as AggregateException;
        if (aggregateException != null)
        {
          foreach (Exception innerEx in aggregateException.InnerExceptions)
          {
            yield return innerEx;
            foreach (Exception newInnerEx in GetInnerExceptionsIfAggregateException(innerEx))
            {
              yield return newInnerEx;
            }
          }
        }
        else if (ex.InnerException != null)
        {
          yield return ex.InnerException;
        }
      }
   }
}
