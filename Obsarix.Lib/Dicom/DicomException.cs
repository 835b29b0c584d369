/*
 * Exception raised when building a DICOM slide directory fails.
 */
using System;

namespace Obsarix.Lib.Dicom
{
    public class DicomException : Exception
    {
        public DicomException(string message) : base(message)
		{
        }
    }
}
