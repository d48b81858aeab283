/*
 * Derives a ushort from the square of the input times a fixed constant, reduced modulo 0xFFFF.
 */
using Core;
using Core.Ext;
using System;
using System.IO.Compression;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime;
using System.Security.Cryptography;

namespace RDM
{
    public static class Misc
    {
        public static ushort Scramble(ushort value)
        {
            return (ushort)((value * value * 10003199) % 0xFFFF);
        }
    }
}
