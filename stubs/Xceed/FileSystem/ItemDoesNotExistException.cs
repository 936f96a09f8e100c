// Stand-in for Xceed.FileSystem.ItemDoesNotExistException.
using System;

namespace Xceed.FileSystem
{
    public class ItemDoesNotExistException : Exception
    {
        public ItemDoesNotExistException(string itemName)
            : base("The item does not exist: " + itemName)
        {
        }
    }
}
