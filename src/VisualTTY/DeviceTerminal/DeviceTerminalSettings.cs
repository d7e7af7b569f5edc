/*
 * Holds one terminal's persisted options: the connection target, echo and reconnect flags, line
 * ending, display mode, colors, hex view options and the last connection time. The nested types
 * are shaped for XmlSerializer: XmlInclude lets the abstract ConnectionSettings field round-trip
 * as its Serial or Tcp subclass, and ColorWrapper stores colors as plain integer channels. Clone
 * makes a shallow copy with its own HexSettings, while the copy's Connection still refers to the
 * same object as the original.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Xml.Serialization;

namespace VisualTTY.DeviceTerminal
{
    public class DeviceTerminalSettings : INotifyPropertyChanged
    {
        public ConnectionSettings Connection;

        /// <summary>
        /// Written by UpdateLastUsedTime as a Windows file time from DateTime.ToFileTime.
        /// </summary>
        public long LastConnectionTime;
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _EchoTypedCharacters;

        public bool EchoTypedCharacters
        {
            get { return _EchoTypedCharacters; }
            set
            {
                _EchoTypedCharacters = value;
                OnPropertyChanged("EchoTypedCharacters");
            }
        }

        private bool _ClearContentsWhenReconnecting;

        public bool ClearContentsWhenReconnecting
        {
            get { return _ClearContentsWhenReconnecting; }
            set
            {
                _ClearContentsWhenReconnecting = value;
                OnPropertyChanged("ClearContentsWhenReconnecting");
            }
        }

        /// <summary>
        /// Only EchoTypedCharacters, ClearContentsWhenReconnecting and ReconnectAutomatically raise
        /// PropertyChanged; the other settings change silently.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool _ReconnectAutomatically;

        public bool ReconnectAutomatically
        {
            get { return _ReconnectAutomatically; }
            set
            {
                _ReconnectAutomatically = value;
                OnPropertyChanged(nameof(ReconnectAutomatically));
            }
        }

        public LineEndingType LineEnding { get; set; } = LineEndingType.LF;

        public CharacterDisplayMode DisplayMode { get; set; }

        /// <summary>
        /// The Color values are converted to ColorWrapper through its implicit operator.
        /// </summary>
        private TerminalColors _Colors = new TerminalColors()
        {
            Background = Color.Black,
            Text = Color.LightGray,
            Disconnected = Color.DarkGray,
            Echo = Color.LightGreen,
            Inactive = Color.DarkGray
        };

        public TerminalColors Colors
        {
            get => _Colors;
            // A wrapper with Alpha 0, such as a default ColorWrapper, means no Inactive color was
            // given, so the current one is kept: assigning colors with an all-zero Inactive leaves
            // it DarkGray.
            set
            {
                if (value.Inactive.Alpha == 0)
                    value.Inactive = _Colors.Inactive;
                _Colors = value;
            }
        }

        public bool TreatLFAsCRLF { get; set; } = false;

        public HexTerminalSettings HexSettings { get; set; } = new HexTerminalSettings
        {
            MaximumBytesPerLine = 16,
            ShowTextView = true,
            BreaksAroundEcho = true,
            AutoSend = true,
            SendAsHex = true,
            TimeoutForAutoBreak = 0
        };

        public String BackspaceSequence;

        /// <summary>
        /// XmlInclude lets the serializer write and read the abstract Connection field as either
        /// subclass, and each subclass's XmlType names it in the XML.
        /// </summary>
        [XmlInclude(typeof(ConnectionSettings.Serial)), XmlInclude(typeof(ConnectionSettings.Tcp))]
        public abstract class ConnectionSettings
        {
            [XmlType("com.dravidor.terminal.connection.serial")]
            public class Serial : ConnectionSettings
            {
                public class AdvancedSerialPortSettings
                {
                    public AdvancedSerialPortSettings Clone()
                    {
                        return (AdvancedSerialPortSettings) MemberwiseClone();
                    }

                    public int BaudRate { get; set; } = 115200;
                    public int DataBits { get; set; } = 8;
                    public StopBits StopBits { get; set; } = StopBits.One;
                    public Parity Parity { get; set; }
                    public Handshake FlowControl { get; set; }
                }
                
                public string ComPortName { get; set; }

                public string DeviceDescription { get; set; }

                /// <summary>
                /// Invalid file name characters become underscores: description "A/B" with port
                /// "COM3" splits into "A", "B_COM3" and joins to "A_B_COM3"; a null description
                /// gives "_COM3".
                /// </summary>
                [XmlIgnore] public override string FileNameBase => string.Join("_", (DeviceDescription + "_" + ComPortName).Split(System.IO.Path.GetInvalidFileNameChars()));

                public override string ToString()
                {
                    if (!string.IsNullOrEmpty(DeviceDescription))
                        return $"{DeviceDescription} ({ComPortName})";
                    else
                        return ComPortName;
                }

                public AdvancedSerialPortSettings AdvancedSettings { get; set; } = new AdvancedSerialPortSettings();

                public override bool IsValid()
                {
                    return !string.IsNullOrEmpty(ComPortName);
                }

                /// <summary>
                /// AdvancedSettings is cloned so the copy's baud rate and framing can be edited
                /// without touching the original.
                /// </summary>
                public Serial Clone()
                {
                    var copy = (Serial) MemberwiseClone();
                    copy.AdvancedSettings = AdvancedSettings?.Clone();
                    return copy;
                }
            }

            [XmlType("com.dravidor.terminal.connection.tcp")]
            public class Tcp : ConnectionSettings
            {
                public string Host { get; set; }
                public int Port { get; set; }

                /// <summary>
                /// Unlike the serial form, the host is not cleaned of invalid file name characters;
                /// Host "router" and Port 23 give "router_23".
                /// </summary>
                [XmlIgnore] public override string FileNameBase => Host + "_" + Port.ToString();

                public override string ToString()
                {
                    return Host + ":" + Port.ToString();
                }

                public override bool IsValid()
                {
                    // Needs a non-empty host and a port above zero.
                    return !string.IsNullOrEmpty(Host) && Port > 0;
                }
            }

            [XmlIgnore] public abstract string FileNameBase { get; }

            public abstract bool IsValid();
        }

        /// <summary>
        /// Keeps the alpha, red, green and blue channels as public int fields that XmlSerializer
        /// can write and read; the implicit operators convert both ways so code can assign Color
        /// values directly.
        /// </summary>
        [XmlInclude(typeof(Color))]
        public struct ColorWrapper
        {
            public int Alpha, Red, Green, Blue;

            public static implicit operator Color(ColorWrapper wrapper)
            {
                return Color.FromArgb(wrapper.Alpha, wrapper.Red, wrapper.Green, wrapper.Blue);
            }

            public static implicit operator ColorWrapper(Color color)
            {
                return new ColorWrapper {Alpha = color.A, Red = color.R, Green = color.G, Blue = color.B};
            }
        }

        public struct TerminalColors
        {
            public ColorWrapper Background { get; set; }
            public ColorWrapper Disconnected { get; set; }
            public ColorWrapper Text { get; set; }
            public ColorWrapper Echo { get; set; }
            public ColorWrapper Inactive { get; set; }
        }

        public class HexTerminalSettings
        {
            public int MaximumBytesPerLine { get; set; }
            public bool ShowTextView { get; set; }
            public bool BreaksAroundEcho { get; set; }
            public bool AutoSend { get; set; }
            public bool SendAsHex { get; set; }
            public int TimeoutForAutoBreak { get; set; }

            public HexTerminalSettings Clone()
            {
                return (HexTerminalSettings) MemberwiseClone();
            }
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so HexSettings is replaced with its own clone;
        /// Connection and the Colors struct contents are copied as they are.
        /// </summary>
        public DeviceTerminalSettings Clone()
        {
            var copy = (DeviceTerminalSettings) MemberwiseClone();
            copy.HexSettings = copy.HexSettings?.Clone();
            return copy;
        }

        public enum LineEndingType
        {
            CR,
            LF,
            CRLF
        }

        public enum CharacterDisplayMode
        {
            ASCII,
            HEX
        }
    }
}
