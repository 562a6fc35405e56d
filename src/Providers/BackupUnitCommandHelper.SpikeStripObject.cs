/*
 * Spawns and removes a spike strip prop through game natives, passing objects around as raw entity
 * handles where 0 means no object. CreateSpikeStripObject hashes the model name, loads the model,
 * creates the object, then turns, grounds and freezes it. DeleteSpikeStripObject takes such a
 * handle and deletes the entity if it still exists. Failures in either end as a 0 handle or a
 * silent no-op.
 */
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace CalloutResponse.Core.Providers
{
    public static partial class BackupUnitCommandHelper
    {
        private static int CreateSpikeStripObject(Vector3 position, float heading)
        {
            // Starts at 0 so the finally block can tell whether a hash was ever obtained.
            uint model = 0;
            try
            {
                model = NativeFunction.Natives.GET_HASH_KEY<uint>(SpikeStripModelName);
                // A zero hash counts as an unknown model; nothing was requested, so the finally
                // block skips the release.
                if (model == 0)
                {
                    return 0;
                }

                NativeFunction.Natives.REQUEST_MODEL(model);
                int waitedMs = 0;
                // Poll every 100 ms while the wait stays under 5000 ms, so the wait is
                // capped at about 5 seconds (50 sleeps); GameFiber.Sleep yields to the game
                // instead of blocking it.
                while (!NativeFunction.Natives.HAS_MODEL_LOADED<bool>(model) && waitedMs < 5000)
                {
                    GameFiber.Sleep(100);
                    waitedMs += 100;
                }

                // Checked again because the loop also stops at the 5000 ms cap, when the model may
                // still be unloaded.
                if (!NativeFunction.Natives.HAS_MODEL_LOADED<bool>(model))
                {
                    return 0;
                }

                int objectHandle = NativeFunction.Natives.CREATE_OBJECT<int>(model, position.X, position.Y, position.Z, true, true, false);
                // Callers get the same 0 here as for every other failure.
                if (objectHandle == 0)
                {
                    return 0;
                }

                NativeFunction.Natives.SET_ENTITY_HEADING(objectHandle, heading);
                NativeFunction.Natives.PLACE_OBJECT_ON_GROUND_PROPERLY(objectHandle);
                NativeFunction.Natives.FREEZE_ENTITY_POSITION(objectHandle, true);

                return objectHandle;
            }
            catch
            {
                return 0;
            }
            finally
            {
                // The model request is let go on every path once it was made.
                if (model != 0)
                {
                    NativeFunction.Natives.SET_MODEL_AS_NO_LONGER_NEEDED(model);
                }
            }
        }

        private static void DeleteSpikeStripObject(int objectHandle)
        {
            // 0 is the failure value from CreateSpikeStripObject, so there is nothing to delete.
            if (objectHandle == 0)
            {
                return;
            }

            try
            {
                if (!DoesEntityExist(objectHandle))
                {
                    return;
                }

                // The object is made a mission entity before DELETE_OBJECT, which takes the handle
                // by ref; only this local copy can change, so the caller's variable keeps its old
                // value.
                NativeFunction.Natives.SET_ENTITY_AS_MISSION_ENTITY(objectHandle, true, true);
                NativeFunction.Natives.DELETE_OBJECT(ref objectHandle);
            }
            catch
            {
                // Fails silently.
            }
        }
    }
}
