using System.Numerics;

namespace GallaBex.EVoting.Protocol
{
    /// <summary>
    /// 投票箱（1 対象）のステージ。
    /// </summary>
    public enum BoxStage
    {
        Draft,    // 準備中
        Open,     // 投票期間中
        Closed,   // 投票受付終了
        Tallied,  // 集計完了
    }

    /// <summary>投票全体のステータス。</summary>
    public enum EVotingStatus
    {
        /// <summary>
        /// Same order as BoxStage, so numeric values match, though member 0 differs in name.
        /// </summary>
        Preparing,  // 準備中
        Open,       // 投票期間中
        Closed,     // 投票受付終了
        Tallied,    // 集計完了
    }
}
