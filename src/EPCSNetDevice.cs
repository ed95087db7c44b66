/*
 * Defines the signing device that a signing session works through: each concrete device reports
 * its pin type, gathers the signer's password and pin, and signs a map of object uids to data,
 * returning XML elements. The statics turn a pin type into a device or into the facts of its
 * configuration, drawn from the OTP and USB devices' configurations and searched in that order.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Context;
using cyviRix.FrameworkBO.Util;

namespace cyviRix.EPCS
{
    /// <summary>
    /// A signing device: collects the signer's device password and pin and signs data with them.
    /// The statics describe each pin type; a pin type without a device has the default configuration.
    /// </summary>
    public abstract class EPCSNetDevice
    {
        public abstract PinTypeEnum PinType { get; }
        public abstract bool HasAllAuthenticationInput { get; }
        public abstract bool HasAnyAuthenticationInput { get; }
        public abstract DateTime? CertificateExpirationDate();
        public abstract List<XElement> XmlSignData(PRMServerContext serverContext, ICorepointClientUtil CorepointClientUtil, Dictionary<Guid, string> dataToSign, string challengeText);
        public abstract void ResetSigningInstance(string signingInstance);
        public abstract void ResetDeviceAuthenticationUserName(string authenticationUserName);
        public abstract void EnterAuthenticationPassword(string AuthenticationPassword);
        public abstract void EnterAuthenticationPin(string AuthenticationPin);

        /// <summary>
        /// Builds a fresh array on each read; its order, OTP first, decides which configuration
        /// wins when two share a pin type, and it sets the order of
        /// DevicesWithAuthenticationUserName's result.
        /// </summary>
        private static EPCSNetDeviceConfiguration[] DeviceConfigurations
        {
            get
            {
                return new EPCSNetDeviceConfiguration[] { EPCSNetDeviceOTP.DeviceConfiguration, EPCSNetDeviceUSB.DeviceConfiguration };
            }
        }

        /// <summary>
        /// Returns null for a pin type that neither device's configuration claims, so callers must
        /// check the result; OTP is tested first, as in DeviceConfigurations.
        /// </summary>
        public static EPCSNetDevice GetDevice(PinTypeEnum pinType, EPCSNetDeviceParameters parms)
        {
            if (pinType == EPCSNetDeviceOTP.DeviceConfiguration.PinType)
            {
                return new EPCSNetDeviceOTP(parms);
            }
            if (pinType == EPCSNetDeviceUSB.DeviceConfiguration.PinType)
            {
                return new EPCSNetDeviceUSB(parms);
            }
            return null;
        }

        /// <summary>
        /// Gives the first configuration whose PinType matches; with no match it returns
        /// default(EPCSNetDeviceConfiguration), and the four Device accessors below then read from
        /// that.
        /// </summary>
        private static EPCSNetDeviceConfiguration DeviceConfiguration(PinTypeEnum pinType)
        {
            foreach (EPCSNetDeviceConfiguration configuration in DeviceConfigurations)
            {
                if (configuration.PinType == pinType)
                {
                    return configuration;
                }
            }
            return default(EPCSNetDeviceConfiguration);
        }

        public static bool DeviceIsSelectable(PinTypeEnum pinType)
        {
            return DeviceConfiguration(pinType).IsSelectable;
        }

        public static bool DeviceHasPassword(PinTypeEnum pinType)
        {
            return DeviceConfiguration(pinType).HasPassword;
        }

        public static bool DeviceHasPin(PinTypeEnum pinType)
        {
            return DeviceConfiguration(pinType).HasPin;
        }

        public static string DevicePinTypeName(PinTypeEnum pinType)
        {
            return DeviceConfiguration(pinType).PinTypeName;
        }

        /// <summary>
        /// Collects, in DeviceConfigurations order, each pin type for which
        /// EPCSNet.DeviceAuthenticationUserName gives a non-empty name for this provider; the list
        /// is empty when none does.
        /// </summary>
        public static List<PinTypeEnum> DevicesWithAuthenticationUserName(ProviderEPCSInfo providerEPCSInfo)
        {
            List<PinTypeEnum> result = new List<PinTypeEnum>();
            foreach (EPCSNetDeviceConfiguration configuration in DeviceConfigurations)
            {
                if (!String.IsNullOrEmpty(EPCSNet.DeviceAuthenticationUserName(providerEPCSInfo, configuration.PinType)))
                {
                    result.Add(configuration.PinType);
                }
            }
            return result;
        }
    }
}
