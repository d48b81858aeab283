/*
 * Categorises log entries: errors, warnings, traces, request and response traffic, tests, debug
 * output and exceptions.
 */
using System;
using System.Net.Sockets;
using System.Text.Json;
using Core.Avalonia;
using Core.Misc;
using Core.NewTest;

namespace Core {
  public enum LogType {
    Error, Assert, Warning, StackTrace,
    Frame, Request, Response,
    Log, Test, Debug, Highlight, 
    Inner, Exception
  }
}
