/*
 * Declares a UDP command that reports the Type of its expected reply.
 */
using System;
using Core.Misc;

namespace Core.Net.UDP {
  public interface UDPCommand {
    Type ReplyType();
  }
}
