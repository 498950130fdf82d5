namespace ExactNumbers.Core;

/// <summary>
/// 属性被截断之前的现场快照:请求量、变更前、变更后。
/// </summary>
public readonly record struct StatChange(float Requested, float Before, float After)
{
    /// <summary>真正落到属性值上的增量</summary>
    public float Applied => After - Before;
}
