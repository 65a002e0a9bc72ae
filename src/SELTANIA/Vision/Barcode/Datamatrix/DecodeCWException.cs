/*
 * Error thrown when regions, ECC or codewords of a symbol fail to decode.
 */
using System;

namespace SELTANIA.Vision.Barcode.Datamatrix
{
    public class DecodeCWException : Exception
    {
        public DecodeCWException(string message) : base(message)
        {
        }
    }
}
