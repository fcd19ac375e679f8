/*
 * Control byte heading each frame; None marks an ordinary text message.
 */
namespace Biz.Common.ClassesDefinition;

public enum ControlMessage { None, KeepAlive, Close }
