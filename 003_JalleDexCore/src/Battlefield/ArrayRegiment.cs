namespace JalleDex.Core.Battlefield;

/// <summary>
/// 결진 한 부(部)의 정표 — 용사(勇士) 수와 폭·심, 그리고 자리한 곳.
/// </summary>
/// <param name="Id">부대를 가리키는 식별자</param>
/// <param name="Kind">어떤 부(部)인가</param>
/// <param name="Men">용사(勇士) 수(數)</param>
/// <param name="Width">대열 폭(幅)</param>
/// <param name="Depth">대열 심(深)</param>
/// <param name="At">부대가 서는 곳</param>
/// <param name="Guard">호위 부(部)인가</param>
/// <param name="AssaultFoot">공격 보졸(步卒) 부(部)인가</param>
public record struct ArrayRegiment(int Id, ArrayKind Kind, int Men, float Width, float Depth, Spot At, bool Guard = false, bool AssaultFoot = false);
