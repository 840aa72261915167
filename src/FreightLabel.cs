using System;
using VELVATRO.DTO;

namespace WelveRio
{
    /// <summary>
    /// Handles the extraction of important data from a scanned freight label barcode
    /// </summary>
    public class FreightLabel
    {
        /// <summary>
        /// Maximum number of characters allowed to be entered in a barcode scan box
        /// </summary>
        public const int MAX_BARCODE_LENGTH = 30;

        /// <summary>
        /// Split from the matched format's substring section; GetSubstringLength walks it from the
        /// current index onward, so it must be set before any field is extracted.
        /// </summary>
        private string[] _barcodeSubstrings =null;
        /// <summary>
        /// Carries the computed length of a variable-length field into every later field's start
        /// position, so fields after it are read relative to where that field ended.
        /// </summary>
        private int _additionalStringLength = 0;

        /// <summary>
        /// Item Number extracted from label
        /// </summary>
        public int ItemNumber { get; private set; }

        /// <summary>
        /// Total Item Number extracted from label
        /// </summary>
        public int TotalItems { get; private set; }

        /// <summary>
        /// Consignment Number extracted from label
        /// </summary>
        public string ConsignmentNumber { get; private set; }

        /// <summary>
        /// Flag set depending upon if successful in parsing a barcode
        /// </summary>
        public bool FormatFound { get; private set; }

        /// <summary>
        /// Flag to set whether parsed value is a consignment number or license plate number
        /// </summary>
        public bool IsLPN => ItemNumber == -999;

        /// <summary>
        /// Trimmed barcode text as scanned
        /// </summary>
        public string Barcode { get; private set; }

        /// <summary>
        /// String representation of the extracted Consignment Number and Item Number
        /// </summary>
        /// <returns>String Representation</returns>
        public override string ToString()
        {
            // Both the LPN marker (-999) and the unparsed marker (-1) are non-positive, so those
            // labels print the consignment number alone.
            return 0 >= ItemNumber
                ? $"CN#:{ConsignmentNumber}"
                : $"CN#:{ConsignmentNumber} Item#:{ItemNumber}";
        }

        /// <summary>
        /// Instantiate and parse a barcode
        /// </summary>
        /// <param name="scannedBarcode">Freight Label Barcode</param>
        public FreightLabel(string scannedBarcode)
        {
            // Throws on a null argument; only empty or whitespace text reaches the early return
            // below.
            Barcode = scannedBarcode.Trim();
            // Empty barcode exception
            if (string.IsNullOrWhiteSpace(Barcode))
            {
                RestService.LogDebug(HelperFunctions.GetCallerName() + " Exception: No barcode text present");
                return;
            }

            // LPN prefixes and SSCC barcodes skip format parsing entirely and are flagged by
            // ItemNumber -999, which IsLPN tests.
            bool isLPNPrefix = Database.Instance.IsValidLPNPrefix(Barcode);
            if (isLPNPrefix || HelperFunctions.IsSSCCBarcode(Barcode))
            {
                ConsignmentNumber = Barcode;
                ItemNumber = -999;
                return;
            }

            // Parse barcode into details
            ParseFromCollection();
            // Also catches a parse that threw partway, since ParseFromCollection swallows its own
            // exceptions.
            if (string.IsNullOrWhiteSpace(ConsignmentNumber))
            {
                HandleParseByFormatFailed(scannedBarcode);
                return;
            }

            // Consignment numbers cannot be bigger than 30 characters
            if (ConsignmentNumber.Length > MAX_BARCODE_LENGTH)
            {
                // The over-long value is only logged; ConsignmentNumber and FormatFound keep what
                // parsing produced.
                RestService.LogDebug(HelperFunctions.GetCallerName() + " Exception: CN# " + ConsignmentNumber + " Too Long");
            }
        }

        #region Extract

        /// <summary>
        /// Has an effect only when no format or generic parse succeeded, so a value parsed from a
        /// known format is never overwritten.
        /// </summary>
        public void UpdateConsignmentNumber(string newConsignmentNumber)
        {
            if (!FormatFound && !string.IsNullOrWhiteSpace(newConsignmentNumber))
            {
                ConsignmentNumber = newConsignmentNumber;
            }
        }

        private void HandleParseByFormatFailed(string scannedBarcode)
        {
            string callerName = HelperFunctions.GetCallerName();
            var behaviour = Database.Instance.ParseBarcodeFailBehaviour;
            if (behaviour == ParseBarcodeFailBehaviour.ProcessOnServer)
            {
                RestService.LogDebug(callerName + $" Exception: Barcode ({scannedBarcode}) cannot be parsed");
                return;
            }
            else if (behaviour == ParseBarcodeFailBehaviour.DegradeToGenericLabelScan)
            {
                // Needs more than 5 characters so at least 3 remain for the consignment number
                // after the 3-digit item number is removed.
                if (Barcode.Length > 5)
                {
                    ParseGenericLabel();
                    if (ConsignmentNumber?.Length > MAX_BARCODE_LENGTH)
                    {
                        // The generic values stay set even when too long; only the log records the
                        // problem.
                        RestService.LogDebug(callerName + $" Exception: Barcode ({scannedBarcode}) cannot be parsed - too long for Generic Label");
                        return;
                    }
                }
                else
                {
                    RestService.LogDebug(callerName + $" Exception: Barcode ({scannedBarcode}) cannot be parsed - too short");
                    return;
                }
            }
            else
            {
                if (Barcode.Length > MAX_BARCODE_LENGTH)
                {
                    RestService.LogDebug(callerName + $" Exception: Barcode ({scannedBarcode}) cannot be parsed - too long for Consignment Number");
                    return;
                }

                // Whole barcode becomes the consignment number, with -1 marking unknown item and
                // total counts.
                ConsignmentNumber = Barcode;
                ItemNumber = -1;
                TotalItems = -1;
            }
        }

        /// <summary>
        /// Parse a generic label by attempting to chop off the last 3 chars as the itemnumber and everything else is the cn.
        /// 
        /// Some labels were found to be out of spec and failed to parse correctly.
        /// </summary>
        private void ParseGenericLabel()
        {
            try
            {
                // Example: "ABC123456001" gives ItemNumber 1 and ConsignmentNumber "ABC123456". If
                // the tail is not numeric the parse throws before any field or FormatFound is set.
                ItemNumber = int.Parse(Barcode.Substring(Barcode.Length - 3, 3));
                ConsignmentNumber = Barcode.Substring(0, Barcode.Length - 3);
                FormatFound = true;
            }
            catch (Exception ex)
            {
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }

        private void ParseFromCollection()
        {
            try
            {
                string[] fieldContent = null;
                var subsCounter = 0;
                string identifier = string.Empty;
                string matchingMethod = string.Empty;
                bool identifierMatched;
                foreach (var dbBarcodeFormat in Database.Instance.GetMatchingBarcodeFormats(Barcode))
                {
                    // A format row is "identifier,method*field|field|...", and each field is
                    // "type,start,length,prefix,suffix".
                    fieldContent = dbBarcodeFormat.BarcodeRow.Split('*');
                    string[] barcodeFormat = fieldContent[0].Split(',');
                    identifier = barcodeFormat[0];
                    matchingMethod = barcodeFormat[1];
                    identifierMatched = matchingMethod switch
                    {
                        "Contains" => Barcode.Contains(identifier),
                        "StartsWith" => Barcode.StartsWith(identifier),
                        _ => false
                    };
                    // Only the first matching row with exactly one '*' is used; the break below
                    // stops at it, even if its fields later fail to parse.
                    if (2 == fieldContent.Length && true == identifierMatched)
                    {
                        _barcodeSubstrings = fieldContent[1].Split('|');
                        subsCounter = 0;
                        // Set before the fields are read; the catch below clears it again if a
                        // field throws, though partial values may remain.
                        FormatFound = true;
                        foreach (var t in _barcodeSubstrings)
                        {
                            var subsFields = t.Split(',');
                            if (5 != subsFields.Length)
                            {
                                // Malformed fields still advance the counter so the index stays
                                // aligned with _barcodeSubstrings.
                                subsCounter++;
                                continue;
                            }

                            switch (subsFields[0])
                            {
                                case "CN":
                                    ConsignmentNumber = ExtractValueFromBarcode(subsFields, subsCounter);
                                    break;
                                case "IN":
                                    ItemNumber = int.Parse(ExtractValueFromBarcode(subsFields, subsCounter));
                                    break;
                                case "TN":
                                    TotalItems = int.Parse(ExtractValueFromBarcode(subsFields, subsCounter));
                                    break;
                            }
                            subsCounter++;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                FormatFound = false;
                RestService.LogError(ex, HelperFunctions.GetCallerName());
            }
        }

        private string ExtractValueFromBarcode(string[] subsFields, int index)
        {
            // subsFields[1]: Start Of String
            // subsFields[2]: String Length
            // subsFields[3]: Prefix
            // subsFields[4]: Suffix
            return $"{subsFields[3]}{GetValueFromBarcode(int.Parse(subsFields[1]), int.Parse(subsFields[2]), Barcode, index)}{subsFields[4]}";
        }

        private string GetValueFromBarcode(int startString, int stringLength, string barcode, int index)
        {
            // Start positions in the format are shifted by the length last computed for a variable
            // field.
            int stringStart = startString + _additionalStringLength;
            // A length of 0 marks a variable-length field that takes whatever the fixed fields
            // after it leave over.
            int substringLength = stringLength == 0
                ? GetSubstringLength(barcode.Length, index, stringStart)
                : stringLength;
            return barcode.Substring(stringStart, substringLength);
        }

        /// <summary>
        /// Determines the length of each sub-string
        /// </summary>
        private int GetSubstringLength(int barcodeLength, int index, int stringStart)
        {
            int toSubtract = 0;
            if (index < _barcodeSubstrings.Length)
            {
                // Starts at the current field, whose own length is 0, and adds up the lengths of
                // the fields after it.
                for (int i = index; i <= _barcodeSubstrings.Length - 1; i++)
                {
                    string[] subsFields = _barcodeSubstrings[i].Split(',');
                    if (5 == subsFields.Length)
                    {
                        toSubtract += int.Parse(subsFields[2]);
                    }
                }
            }
            // Example: barcode length 20, start 4, later fixed lengths 3+3 give 20-6-4 = 10.
            toSubtract = barcodeLength - toSubtract - stringStart;
            _additionalStringLength = toSubtract;
            return toSubtract;
        }
        #endregion
    }
}
