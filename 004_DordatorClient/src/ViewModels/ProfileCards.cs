namespace Dordator.Client.ViewModels;

/// <summary>The profile cards' refresh: the chosen profile is updated from its source.</summary>
public sealed class ProfileCards(MainViewModel model)
{
    /// <summary>Code 200 when the profile was updated, 0 when it was not.</summary>
    public async Task<ProfileCardsRefresh> Refresh() => new(await model.UpdateSelectedProfileAsync() ? 200 : 0);
}

public sealed record ProfileCardsRefresh(int Code);
