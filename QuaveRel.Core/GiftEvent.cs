namespace QuaveRel.Core;

/// <summary>通话界面<b>礼物事件</b>。观众在直播间<b>送了一个礼物</b>。</summary>
public sealed record GiftEvent(
    long Seq,
    string User,                   // 送礼者
    string GiftName,               // 礼物类型
    int? GiftId,
    int Count,                     // 本次数量
    int Total,                     // 累计数量
    string Combo,                  // 连击相位
    bool Repeat);
