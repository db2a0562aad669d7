/*
 * Record pairing the TallyKeyN string with a ProtectedSecret named Custody.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace GallaBex.EVoting.Crypto;

public sealed record TallyKeySetup(string TallyKeyN, ProtectedSecret Custody);
