/*
 * Groups the fault-injection switches used during uploads, each a compile-time property off by
 * default. The upload reads the packet CRC and drop-packet switches and compares each index with a
 * block number, the data offset divided by the transfer block size.
 */
using Core;

namespace RDM.FTC;

public class Tests : CObject
{
    public Tests() : base(name: "Tests")
    {
        InvalidPacketCrcTestProperty    = AddCompileTimeProperty<bool>("InvalidPacketCrcTest",  false);
        // A block index, not a byte offset: with 256-byte blocks, 3 selects the request at offset
        // 768.
        InvalidPacketCrcIndexProperty   = AddCompileTimeProperty<int>("InvalidPacketCrcIndex",  3);
        InvalidFileCrcTestProperty      = AddCompileTimeProperty<bool>("InvalidFileCrcTest",    false);
        DropPacketTestProperty          = AddCompileTimeProperty<bool>("DropPacketTest",        false);
        // Also a block index; the upload withholds this block once and expects the receiver to
        // request a resend from it.
        DropPacketIndexProperty         = AddCompileTimeProperty<int>("DropPacketIndex",        5);
    }
    
    [Internal]
    public IProperty<bool> InvalidPacketCrcTestProperty;
    public bool InvalidPacketCrcTest
    {
        get => InvalidPacketCrcTestProperty.Value;
        set => InvalidPacketCrcTestProperty.Value = value;
    }

    [Internal]
    public IProperty<int> InvalidPacketCrcIndexProperty;
    public int InvalidPacketCrcIndex
    {
        get => InvalidPacketCrcIndexProperty.Value;
        set => InvalidPacketCrcIndexProperty.Value = value;
    }
    
    [Internal]
    public IProperty<bool> InvalidFileCrcTestProperty;
    public bool InvalidFileCrcTest
    {
        get => InvalidFileCrcTestProperty.Value;
        set => InvalidFileCrcTestProperty.Value = value;
    }
    
    [Internal]
    public IProperty<bool> DropPacketTestProperty;
    public bool DropPacketTest
    {
        get => DropPacketTestProperty.Value;
        set => DropPacketTestProperty.Value = value;
    }
    
    [Internal]
    public IProperty<int> DropPacketIndexProperty;
    public int DropPacketIndex
    {
        get => DropPacketIndexProperty.Value;
        set => DropPacketIndexProperty.Value = value;
    }    

}
