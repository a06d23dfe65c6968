namespace JalleDex.Core.Battlefield;

/// <summary>
/// 결진(結陣)에서 부대가 차지한 자리와 바라보는 쪽.
/// </summary>
/// <param name="Id">부대를 가리키는 식별자</param>
/// <param name="Role">어떤 자리인가</param>
/// <param name="Place">자리</param>
/// <param name="Facing">바라보는 쪽</param>
public readonly record struct ArrayPlace(int Id, ArrayRole Role, Spot Place, Spot Facing);
