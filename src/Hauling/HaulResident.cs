/*
 * Binds an employee to a home scene and chooses their demographic group and wander scene. The
 * existing group is kept unless the person is a new hire, moves home, or has none, and then a
 * random group for the scene comes from DemographicsManager. Off-duty employees get a wander scene
 * of -1, and everyone else wanders in their home scene.
 */
using Nivalis;
using Nivalis.GhostSystem.Ai;

namespace NivalisUnofficialPatch.Hauling
{
    internal static class HaulResident
    {
        internal static void Bind(Person person, int scene, bool offDuty, bool newHire = false)
        {
            if (scene < 0) throw new System.InvalidOperationException("Employee home scene is unavailable.");
            var data = person.RuntimeData ?? throw new System.InvalidOperationException("Employee data is not initialized.");
            bool homeChanged = person._homeSceneIndex != scene;
            var group = data.DemographicGroup;
            if (newHire || homeChanged || group == null)
            {
                // Throws the pending exception rather than failing outright, since the manager may
                // simply not exist yet.
                if (!Singleton<DemographicsManager>.InstanceExist()) throw new WorkerWorldPendingException("Waiting for population initialization");
                var groups = Singleton<DemographicsManager>.Instance.GetGroupsForScene(scene) ?? throw new System.InvalidOperationException("Employee home has no native demographic definition.");
                group = groups.SelectRandomGroup() ?? throw new System.InvalidOperationException("Employee home has no native demographic group.");
            }
            person._homeSceneIndex = scene;
            data.DemographicGroup = group;
            data.WanderSceneIndex = offDuty ? -1 : scene;
        }
    }
}
