namespace Biz.Common.ClassesDefinition;

// None carries a message.
public enum ControlMessage { None, KeepAlive, Close }
