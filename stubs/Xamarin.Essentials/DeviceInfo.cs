// Stand-in for Xamarin.Essentials.DeviceInfo: the idiom of the stand-in device, which is a phone.
using System;

namespace Xamarin.Essentials
{
    public readonly struct DeviceIdiom : IEquatable<DeviceIdiom>
    {
        readonly string name;

        DeviceIdiom(string name) { this.name = name; }

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");

        public bool Equals(DeviceIdiom other) => name == other.name;

        public override bool Equals(object obj) => obj is DeviceIdiom other && Equals(other);

        public override int GetHashCode() => name?.GetHashCode() ?? 0;

        public static bool operator ==(DeviceIdiom left, DeviceIdiom right) => left.Equals(right);

        public static bool operator !=(DeviceIdiom left, DeviceIdiom right) => !left.Equals(right);

        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Fixed to Phone in this stub, whereas Xamarin.Essentials reports the idiom of the device
        /// the app runs on.
        /// </summary>
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
    }
}
