using Nivalis;
using NivalisUnofficialPatch.Core;
using UnityEngine;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class ManagerSaveTests
{
    [Fact]
    public void SaveThenLoadBringsThePolicyBackAndTheNextSaveIsAllowed()
    {
        using var world = new ManagerWorld(money: 0);
        var host = Singleton<SerializationManager>.Instance == null ? new GameObject("ManagerSaves") : null;
        var saves = Singleton<SerializationManager>.Instance ?? host.AddComponent<SerializationManager>();
        string slot = "manager-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            ManagerPolicies.Apply(world.Venue, new ManagerPolicy { CashReserve = 4321 }, new SharedBudgetPolicy { Enabled = true, DailyLimit = 9000 });
            Assert.True(saves.Save(slot, false));
            ManagerPolicies.Apply(world.Venue, new ManagerPolicy(), new SharedBudgetPolicy());

            saves.Load(slot);

            Assert.Equal((4321, 9000), (ManagerPolicies.Get(world.Venue).CashReserve, ManagerPolicies.Shared.DailyLimit));
            Assert.True(ManagerPolicies.LoadAllowed && ManagerPolicies.PaidSafe);
            Assert.True(saves.Save(slot, false));
        }
        finally
        {
            foreach (var file in Directory.GetFiles(Application.persistentDataPath, slot + ".*")) File.Delete(file);
            if (host != null) UnityEngine.Object.DestroyImmediate(host);
        }
    }
}
