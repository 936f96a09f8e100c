/*
 * A write-only contract for recording a scan error and its message.
 */
using System;


namespace SolriNix.DoublePics.StoreModel
{
    public interface IScanErrorHolder
    {
        ScanError ScanError { set; }
        String Message { set; }

    } // interface
} // namespace
