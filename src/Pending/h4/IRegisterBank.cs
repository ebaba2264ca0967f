// Pending (H3, contract file src/ESPFetcher.2.cs): the ELF file header interface, as declared there.
[DualTypeAttribute(typeof(NativeHeader), typeof(Elf64Header))] public interface IRegisterBank {
    ushort Control { get; set; }
    ushort Flags { get; set; }
    uint Timer { get; set; }
    ulong Capture { get; set; }
    ulong Compare { get; set; }
    ulong Reload { get; set; }
    uint Prescaler { get; set; }
    ushort Mode { get; set; }
    ushort Period { get; set; }
    ushort Duty { get; set; }
    ushort Deadtime { get; set; }
    ushort Interrupt { get; set; }
    ushort Enable { get; set; }
    bool Running { get; }
    bool Overflow { get; }
}
