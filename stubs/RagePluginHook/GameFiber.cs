// Stand-in for RAGE Plugin Hook's GameFiber class (not the real library): cooperative fibers, each on a
// thread of its own, of which only one (or the host) runs at a time; the host's frame step resumes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Rage
{
    public sealed class GameFiber
    {
        private static readonly List<GameFiber> Fibers = new List<GameFiber>();
        [ThreadStatic]
        private static GameFiber current;
        private static long frameNumber;

        private readonly ThreadStart start;
        private readonly string name;
        private readonly Thread thread;
        private readonly SemaphoreSlim resume = new SemaphoreSlim(0);
        private readonly SemaphoreSlim paused = new SemaphoreSlim(0);
        private long startFrame;
        private long wakeTime;
        private volatile bool finished;

        private GameFiber(ThreadStart start, string name)
        {
            this.start = start;
            this.name = name;
            thread = new Thread(Body) { IsBackground = true, Name = name };
        }

        public static GameFiber StartNew(ThreadStart start, string name)
        {
            var fiber = new GameFiber(start, name);
            lock (Fibers)
            {
                fiber.startFrame = frameNumber;
                Fibers.Add(fiber);
            }
            fiber.thread.Start();
            return fiber;
        }

        public static void Sleep(int milliseconds)
        {
            GameFiber fiber = current;
            if (fiber == null)
            {
                Thread.Sleep(Math.Max(0, milliseconds));
                return;
            }
            fiber.Pause(RageHost.Now + Math.Max(0, milliseconds));
        }

        public static void Yield()
        {
            GameFiber fiber = current;
            if (fiber != null)
            {
                fiber.Pause(0);
            }
        }

        // Frame step: resumes each fiber that is due, in start order, and waits until it pauses or ends.
        // Fibers started during this frame first run in the next one.
        internal static void RunDueFibers()
        {
            GameFiber[] due;
            lock (Fibers)
            {
                frameNumber++;
                due = Fibers.Where(fiber => fiber.startFrame < frameNumber).ToArray();
            }

            long now = RageHost.Now;
            foreach (GameFiber fiber in due)
            {
                if (!fiber.finished && fiber.wakeTime <= now)
                {
                    fiber.resume.Release();
                    fiber.paused.Wait();
                }
                if (fiber.finished)
                {
                    lock (Fibers)
                    {
                        Fibers.Remove(fiber);
                    }
                }
            }
        }

        // Ends every fiber (its thread is aborted where it waits) and forgets them.
        internal static void EndAll()
        {
            GameFiber[] all;
            lock (Fibers)
            {
                all = Fibers.ToArray();
                Fibers.Clear();
                frameNumber = 0;
            }

            foreach (GameFiber fiber in all.Where(fiber => fiber != current && !fiber.finished))
            {
                try
                {
                    fiber.thread.Abort();
                }
                catch (Exception)
                {
                    // Abort is not available everywhere; the thread is a background thread anyway.
                }
            }
            foreach (GameFiber fiber in all.Where(fiber => fiber != current))
            {
                fiber.thread.Join(1000);
            }
        }

        private void Pause(long wake)
        {
            wakeTime = wake;
            paused.Release();
            resume.Wait();
        }

        private void Body()
        {
            current = this;
            try
            {
                resume.Wait();
                start();
            }
            catch (ThreadAbortException)
            {
                // Ended by RageHost.Reset.
            }
            catch (Exception ex)
            {
                Game.LogTrivial("GameFiber \"" + name + "\" ended by an exception: " + ex);
            }
            finally
            {
                finished = true;
                paused.Release();
            }
        }
    }
}
