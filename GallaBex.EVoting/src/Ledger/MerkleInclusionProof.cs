namespace GallaBex.EVoting.Ledger;

/// <summary>
/// Путь включения записи в Merkle-корень блока: хеши соседей от листа к корню.
/// </summary>
public sealed record MerkleInclusionProof(
    int BlockIndex, string TxHash, int Position, IReadOnlyList<string> Siblings, string MerkleRoot);
