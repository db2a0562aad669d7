/*
 * Declares enum choices for where the tally key is held and who may access a vote.
 */
namespace GallaBex.EVoting.Protocol
{
    /// <summary>
    /// Values are implicit, so Shares is 0 and Server is 1.
    /// </summary>
    public enum TallyCustody
    {
        /// <summary>集計担当者に鍵シェアを受け渡す。</summary>
        Shares,
        /// <summary>サーバ側に集計鍵を保持する。</summary>
        Server,
    }

    public enum EVotingAccessMode
    {
        /// <summary>URL を知る人全員にアクセス可。</summary>
        Open,
        /// <summary>投票管理者がアクセス許可した voter のみ。</summary>
        OperatorApproval,
    }
}
