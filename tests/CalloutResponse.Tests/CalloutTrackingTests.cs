/*
 * Drives callouts through accept, refuse and finish and checks what CalloutTracker exposes at each
 * step. The first test uses the tracker owned by EntryPoint inside a full PluginSession, so the
 * host's callout events reach it, and it also reads the same data through the dispatch snapshot
 * and the N menu. The second builds its own tracker that learns of changes only through
 * ForceRefresh, which shows the three-second hold after a callout stops running.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Callouts;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    /// <summary>
    /// Callout tracking (job 7): what an accepted callout hands the plugin, and when it is cleared.
    /// </summary>
    public class CalloutTrackingTests
    {
        [Fact]
        public void AcceptedCalloutTextsAndPositionAreTrackedShownAndClearedWhenFinished()
        {
            // Auto backup is off, and the menu line checked below expects Responders=0.
            using (new PluginSession("[Auto]\nEnabled=false\n[General]\nDispatchDebug=true\n"))
            {
                CalloutTracker tracker = EntryPoint.CalloutTracker;
                LspdfrHost.AcceptCallout("BankJob", new Vector3(120f, -40f, 5f), "Armed Robbery", "Robbery in progress at the bank", "Suspects are armed");
                // The accepted callout reaches the tracker only as the host runs, so the host is
                // run until the advisory appears, with a limit of 1000, before any value is read.
                Assert.True(RageHost.RunUntil(() => tracker.CurrentCalloutAdvisory != null, 1000));
                Assert.True(tracker.HasAcceptedCallout);
                Assert.Equal("BankJob", tracker.CurrentCalloutName);
                Assert.Equal("Armed Robbery", tracker.CurrentFriendlyName);
                Assert.Equal("Robbery in progress at the bank", tracker.CurrentCalloutMessage);
                Assert.Equal("Suspects are armed", tracker.CurrentCalloutAdvisory);
                Assert.Equal(new Vector3(120f, -40f, 5f), tracker.CurrentCalloutPosition);
                // The snapshot's source text is the four callout texts joined by " | " in this
                // order: name, friendly name, message, advisory.
                Assert.Equal("BankJob | Armed Robbery | Robbery in progress at the bank | Suspects are armed", EntryPoint.BuildCurrentSnapshot().SourceText);

                // N is the default menu key. The first menu line shows the friendly name, and Up
                // moves to a line that reports the priority matched for the callout: High, from
                // the phrase armed robbery.
                RageHost.Press(Keys.N);
                PluginSession.WaitFor("[menu]   Armed Robbery");
                RageHost.Press(Keys.Up);
                PluginSession.WaitFor("[menu]   Callout=Armed Robbery | Priority=High | Phrase=armed robbery | Category=None | Provider=Native LSPDFR | Responders=0");

                // Refusing another offered callout leaves the accepted one alone.
                LspdfrHost.RefuseCallout("Other");
                RageHost.Run(100);
                Assert.Equal("Armed Robbery", tracker.CurrentFriendlyName);

                // Once the callout is finished, every tracked value returns to null and the
                // snapshot text is empty rather than null.
                LspdfrHost.FinishCallout();
                RageHost.Run(100);
                Assert.False(tracker.HasAcceptedCallout);
                Assert.Null(tracker.CurrentCalloutName);
                Assert.Null(tracker.CurrentFriendlyName);
                Assert.Null(tracker.CurrentCalloutMessage);
                Assert.Null(tracker.CurrentCalloutAdvisory);
                Assert.Null(tracker.CurrentCalloutPosition);
                Assert.Equal(string.Empty, EntryPoint.BuildCurrentSnapshot().SourceText);
            }
        }

        [Fact]
        public void CalloutBrieflyNotRunningIsKeptForThreeSecondsThenCleared()
        {
            // A tracker that only polls, so the finish event does not clear it.
            var tracker = new CalloutTracker();
            LspdfrHost.AcceptCallout("BankJob", new Vector3(120f, -40f, 5f), "Armed Robbery", "Robbery in progress", null);
            tracker.ForceRefresh();
            Assert.Equal("Armed Robbery", tracker.CurrentFriendlyName);

            LspdfrHost.FinishCallout();
            tracker.ForceRefresh();
            Assert.True(tracker.HasAcceptedCallout);
            Assert.Equal("Armed Robbery", tracker.CurrentFriendlyName);
            Assert.Equal(new Vector3(120f, -40f, 5f), tracker.CurrentCalloutPosition);

            // A real 3.1 s wait, just past the three-second hold. Nothing runs the tracker in
            // between, so the next ForceRefresh is what clears it.
            Thread.Sleep(3100);
            tracker.ForceRefresh();
            Assert.False(tracker.HasAcceptedCallout);
            Assert.Null(tracker.CurrentFriendlyName);
            Assert.Null(tracker.CurrentCalloutPosition);
        }
    }
}
