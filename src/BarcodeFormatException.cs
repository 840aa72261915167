/*
 * Reports a barcode problem as an exception, carrying the barcode, a function name and a
 * description, and optionally wrapping a caught exception. Message returns the description,
 * StackTrace defers to the wrapped exception, and ToString joins all three fields with the wrapped
 * message.
 */
using System;

namespace WelveRio
{
    public class BarcodeFormatException : Exception
    {
        private readonly Exception _innerException;
        private readonly string _barcode = "";
        private readonly string _function = "";
        private readonly string _description = "";
        public BarcodeFormatException(string barcode, string function, string description, Exception ex = null)
        {
            _barcode = barcode;
            _function = function;
            _description = description;
            _innerException = ex;
        }

        public override string StackTrace
        {
            get
            {
                if (_innerException != null)
                {
                    return _innerException.StackTrace;
                }
                // With nothing wrapped, the function name is returned as the trace text, so logs
                // still show where the failure was raised.
                return _function;
            }
        }
        /// <summary>
        /// This returns the wrapped exception, or this exception when none was passed.
        /// </summary>
        public override Exception GetBaseException() => _innerException ?? this;
        public override string Message => _description;

        public override string ToString()
        {
            return $"Barcode:[{_barcode}] - Func:{_function} - Desc:{_description} {(_innerException != null ? _innerException.Message : "")}";
        }

    }
}
