/*
 * Exposes Windows Runtime radios of the Bluetooth kind through IBluetoothRadio. A static factory
 * requests radio access, enumerates all radios and wraps each Bluetooth one. Instances then read
 * the name and on/off state and change the state. Enumeration and the name and state reads go
 * through BtApiSemaphore, and failures surface as BluetoothException, mostly with the original
 * error as the inner exception.
 */
namespace Zennorio.Bluetooth
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Zennorio.Bluetooth.Reflection;

    using Windows.Devices.Radios;

    public class WinRtBtRadio : IBluetoothRadio
    {
        private readonly Radio radio;

        internal WinRtBtRadio(Radio radio)
        {
            this.radio = radio ?? throw new ArgumentNullException(nameof(radio));
        }

        /// <summary>
        /// Returns an empty array when access is allowed but no Bluetooth radio exists. Throws when
        /// access is not allowed or a WinRT call fails.
        /// </summary>
        public static async Task<IBluetoothRadio[]> GetBluetoothRadios()
        {
            try
            {
                var radios = await BtApiSemaphore.ExecuteAsync(async () =>
                {
                    /*
                     * May display a UAC style prompt if not previously authorized:
                     */
                    BluetoothSettings.RaiseDebugLog(
                        "Radio.RequestAccessAsync"
                    );
                    var access = await BluetoothSettings.InvokeOnUIAsync(async () =>
                    {
                        return await Radio.RequestAccessAsync();
                    });
                    // Any status other than Allowed, such as DeniedByUser, ends the call before
                    // radios are listed.
                    if (access != RadioAccessStatus.Allowed)
                    {
                        throw new BluetoothException(
                            $"Access to radios denied! ({access})"
                        );
                    }

                    var results = new List<WinRtBtRadio>();

                    BluetoothSettings.RaiseDebugLog(
                        "Radio.GetRadiosAsync"
                    );
                    // Lists radios of every kind; only Bluetooth ones are wrapped, and other kinds
                    // such as Wi-Fi are dropped.
                    var allRadios = await Radio.GetRadiosAsync();
                    foreach (var radio in allRadios)
                    {
                        if (radio.Kind == RadioKind.Bluetooth)
                        {
                            results.Add(new WinRtBtRadio(radio));
                        }
                    }
                    return results.ToArray();
                });
                // Copies the WinRtBtRadio array into an array typed as the interface.
                return radios.Cast<IBluetoothRadio>().ToArray();
            }
            /*
             * We shouldn't need to wrap for now:
             */
            catch (BluetoothException) { throw; }
            catch (Exception ex)
            {
                // A denial thrown above passes through the preceding catch unchanged; only other
                // exceptions are wrapped here.
                throw new BluetoothException(
                    "Failed to get bluetooth radios!", ex);
            }
        }

        /// <summary>
        /// Each read queries WinRT again, and any failure is rethrown as BluetoothException.
        /// </summary>
        public string Name
        {
            get
            {
                try
                {
                    /*
                     * May invoke BT w/ WinRT API:
                     */
                    return BtApiSemaphore.Execute(() => this.radio.Name);
                }
                catch (Exception ex)
                {
                    throw new BluetoothException(
                        "Failed to get radio name!", ex);
                }
            }
        }

        public bool? IsOn
        {
            get
            {
                try
                {
                    /*
                     * May invoke BT w/ WinRT API:
                     */
                    var state = BtApiSemaphore.Execute(() => this.radio.State);
                    // Maps On to true and Off to false; every other state, for example Disabled or
                    // Unknown, yields null.
                    switch (state)
                    {
                        default: return null;
                        case RadioState.On: return true;
                        case RadioState.Off: return false;
                    }
                }
                catch (Exception ex)
                {
                    throw new BluetoothException(
                        "Failed to get radio state!", ex);
                }
            }
        }

        public async Task SetIsOnAsync(bool isOn)
        {
            try
            {
                var state = isOn
                            ? RadioState.On
                            : RadioState.Off;
                /*
                 * May invoke BT w/ WinRT API:
                 */
                BluetoothSettings.RaiseDebugLog(
                    "Radio.SetStateAsync"
                );
                // Returns the access status of the request, and the change counts as done only
                // when that status is Allowed.
                var access = await this.radio.SetStateAsync(state);
                if (access != RadioAccessStatus.Allowed)
                    throw new BluetoothException($"Radio state change refused! (Status: {access})");
            }
            catch (Exception ex)
            {
                // Also catches the refusal thrown just above, so a refused change surfaces wrapped
                // in a second BluetoothException, unlike GetBluetoothRadios, which passes its
                // denial through unchanged.
                throw new BluetoothException(
                    "Failed to set radio state!", ex);
            }
        }
    }
}
