/// <summary>
/// Controller contract: a wants-active query and separate updates for active and inactive
/// BodyBuilders.
/// </summary>
public interface IBodyBuilderController {
    bool FWantsActive(BodyBuilder bb);
    void UpdateActive(BodyBuilder bb);
    void UpdateInactive(BodyBuilder bb);
}
