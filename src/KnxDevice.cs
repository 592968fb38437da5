namespace KnxScanner
{
    internal sealed class KnxDevice
    {
        public string IndividualAddress { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
        public string Mac { get; set; } = string.Empty;
        public long ResponseMs { get; set; }
        public bool ProgrammingMode { get; set; }
        public bool Secure { get; set; }
        public string SecuredServices { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Label => IndividualAddress + " " + Name + " " + IP;
    }
}
