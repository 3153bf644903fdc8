using System.Runtime.InteropServices;

// The licence library identifies the add-in by this GUID (UserStatus.LeaseManagerFromAssembly).
[assembly: Guid("5d0f8b1e-3c2a-4e7b-9f41-2a6c8d7e0b13")]
