/*
 * Drives the Android.Device ScanManager through a table of integer property values and receives
 * decoded scans through a broadcast receiver that listens for the decode-data intent.
 * InitialiseScannerAsync must run first. It stores the Context, reads the device's current value
 * for every key in _propertyIds, overwrites the output-mode and beep entries, writes the whole
 * table back, and then announces readiness over StrongReferenceMessenger. EnableScannerAsync
 * registers the receiver and opens the scanner; DisableScanner closes the scanner and unregisters
 * the receiver. The receiver is also given DisableScanner as a callback.
 */
using Android.Content;
using Android.Device;
using CommunityToolkit.Mvvm.Messaging;
using static WelveRio.Database;
using WelveRio.Messages;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelveRio.BarcodeScanners
{
    internal class UrovoScanner : IHardwareScannerSDK, IDisposable
    {
        /// <summary>
        /// Key 70000 holds the OutputMode value and key 6 the GoodReadBeep value, as SetOutputMode
        /// writes them. GetScanManagerProperties replaces every value with the device's before
        /// anything is written, so this initialiser mainly fixes which keys are read and written
        /// back.
        /// </summary>
        readonly Dictionary<int, int> _propertyIds = new()
        {
            { 70000, (int)OutputMode.Intent },
            { 6, (int)GoodReadBeep.None },
            { 8, 0 },
        };

        readonly ScanManager _scanManager;
        readonly UrovoBroadcastReceiver _receiver;

        /// <summary>
        /// Only InitialiseScannerAsync sets this, so EnableScannerAsync depends on that call having
        /// run first.
        /// </summary>
        Context _context;

        public UrovoScanner()
        {
            _scanManager = new ScanManager();
            _receiver = new UrovoBroadcastReceiver();
            _receiver.Initialise(DisableScanner);
        }

        public bool IsScannerReady { get; private set; }
        /// <summary>
        /// The field is readonly and assigned in the constructor, so this is true for any
        /// constructed instance.
        /// </summary>
        public bool IsScannerWorking => _scanManager is not null;

        public Task<bool> InitialiseScannerAsync(Context context)
        {
            try
            {
                _context = context;
                GetScanManagerProperties();
                SetOutputMode(OutputMode.Intent);

                // This is reached only when both the property read and the property write succeed.
                // On an exception IsScannerReady stays false and the returned task carries false.
                IsScannerReady = true;
                StrongReferenceMessenger.Default.Send(new HardwareScannerReady(HardwareScannerType.Urovo), "ScannerReady");
            }
            catch (Exception ex)
            {
                StrongReferenceMessenger.Default.Send(new HardwareScannerInitialisationException(HardwareScannerType.Urovo, ex), "ScannerException");
            }

            return Task.FromResult(IsScannerReady);
        }

        public Task EnableScannerAsync(bool onlyScanQRCodes)
        {
            try
            {
                // The receiver is registered on every call, so each enable is meant to be paired
                // with a disable, which unregisters it.
                _context.RegisterReceiver(_receiver, new IntentFilter("android.intent.ACTION_DECODE_DATA"));
                _scanManager.OpenScanner();
                if (onlyScanQRCodes)
                {
                    // QR-only mode turns every symbology off and then re-enables QR alone.
                    _scanManager.EnableAllSymbologies(false);
                    _scanManager.EnableSymbology(Android.Device.Scanner.Configuration.Symbology.Qrcode, true);
                }
                else
                {
                    _scanManager.EnableAllSymbologies(true);
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, HelperFunctions.CrashesExtra(nameof(EnableScannerAsync), nameof(UrovoScanner)));
            }

            return Task.CompletedTask;
        }

        public Task DisableScannerAsync()
        {
            DisableScanner();
            return Task.CompletedTask;
        }

        void DisableScanner()
        {
            try
            {
                // Exceptions are discarded, so disabling twice or before enabling does not throw,
                // even though Android throws when asked to unregister a receiver that is not
                // registered.
                _scanManager.CloseScanner();
                _context.UnregisterReceiver(_receiver);
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            DisableScanner();
            _scanManager.Dispose();
            _receiver.Dispose();
        }

        void SetOutputMode(OutputMode outputMode)
        {
            switch (outputMode)
            {
                case OutputMode.Intent:
                    _propertyIds[70000] = (int)OutputMode.Intent;
                    break;
                case OutputMode.Keyboard:
                    _propertyIds[70000] = (int)OutputMode.Keyboard;
                    break;
            }
            // The beep is set to Sharp for either output mode, replacing whatever value was read
            // from the device.
            _propertyIds[6] = (int)GoodReadBeep.Sharp;
            UpdateScanManagerProperties();
        }

        void GetScanManagerProperties()
        {
            var propertyKeys = _propertyIds.Keys.ToArray();
            var retrievedPropertyValues = new int[propertyKeys.Length];
            // The values array is filled position by position to match the keys array, and the two
            // arrays are then zipped back into the dictionary.
            _scanManager.GetPropertyInts(propertyKeys, retrievedPropertyValues);
            UpdateDictionaryFromArrays(_propertyIds, propertyKeys, retrievedPropertyValues);
        }

        void UpdateDictionaryFromArrays<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey[] keys, TValue[] values)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                dictionary[keys[i]] = values[i];
            }
        }

        void UpdateScanManagerProperties()
        {
            CopyDictionaryToArrays(_propertyIds, out int[] propertyKeys, out int[] propertyValues);
            _scanManager.SetPropertyInts(propertyKeys, propertyValues);
        }

        void CopyDictionaryToArrays<TKey, TValue>(Dictionary<TKey, TValue> dictionary, out TKey[] keys, out TValue[] values)
        {
            keys = dictionary.Keys.ToArray();
            // Keys and values come out as parallel arrays in the dictionary's enumeration order,
            // which is the form SetPropertyInts takes.
            values = new TValue[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                values[i] = dictionary[keys[i]];
            }
        }

        enum OutputMode { Intent, Keyboard }
        enum GoodReadBeep { None, Short, Sharp }
    }
}
