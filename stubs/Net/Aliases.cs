// Stand-in for the network library: the library's own value types, taken from LiteNetLib 2.1.5 under the names the
// game calls them.
global using ConnectionState = LiteNetLib.ConnectionState;
global using DeliveryMethod = LiteNetLib.DeliveryMethod;
global using DisconnectInfo = LiteNetLib.DisconnectInfo;
global using LogLevel = LiteNetLib.NetLogLevel;
global using NetEventArgs = LiteNetLib.UnconnectedMessageType;
