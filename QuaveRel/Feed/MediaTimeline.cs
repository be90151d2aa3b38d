namespace QuaveRel.Feed;

/// 播放时间轴快照：位置 + 总长（毫秒）+ 是否正在播放。
public sealed record MediaTimeline(long PositionMs, long DurationMs, bool Playing);
