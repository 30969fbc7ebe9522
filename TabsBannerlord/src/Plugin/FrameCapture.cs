using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Developer capture: F10 records the game to numbered JPEG frames in the BepInEx folder at 30 fps, F10 again
    // stops. F10 with Ctrl held instead toggles whether the mod's own panels appear while capturing, so the
    // frames can show the game alone; the flag follows the key, not whether a capture is running.
    internal sealed class FrameCapture
    {
        /// <summary>
        /// Also drives Time.captureFramerate and the seconds in the stop log; the 90-frame queue
        /// limit below is three seconds at this rate.
        /// </summary>
        public const int FramesPerSecond = 30;

        public static bool Active { get; private set; }
        public bool HideInterface { get; private set; }   // skip the mod's panels while capturing, so the frames show the game

        readonly BannerlordPlugin _plugin;
        Texture2D _frame;
        string _folder;
        int _count;
        Thread _writer;
        volatile bool _writing;
        readonly Queue<KeyValuePair<string, byte[]>> _pending = new Queue<KeyValuePair<string, byte[]>>();

        public FrameCapture(BannerlordPlugin plugin) { _plugin = plugin; }

        // While capturing, every frame counts as one thirtieth of a second, however long it took.
        public static float FrameDelta => Active ? 1f / FramesPerSecond : Time.unscaledDeltaTime;

        public void Update()
        {
            // Acts only on the frame F10 goes down, and only with developer tools enabled.
            if (!_plugin.CfgDeveloperTools.Value || !Input.GetKeyDown(KeyCode.F10)) return;
            bool own = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (own) { HideInterface = !HideInterface; _plugin.Log.LogInfo("[capture] the mod's interface is " + (HideInterface ? "hidden" : "shown") + " while capturing"); return; }
            if (Active) Stop();
            else Start();
        }

        void Start()
        {
            _folder = System.IO.Path.Combine(Paths.BepInExRootPath, "TabsBannerlord-captures", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            System.IO.Directory.CreateDirectory(_folder);
            _count = 0;
            // Active must be true before the coroutine starts, or its loop ends at once.
            Active = true;
            Time.captureFramerate = FramesPerSecond;            // game time advances a fixed step per frame
            // Set before the thread starts; the writer returns as soon as it finds the queue empty
            // while this is false.
            _writing = true;
            _writer = new Thread(Write) { IsBackground = true, Name = "TabsBannerlord frame writer" };
            _writer.Start();
            _plugin.StartCoroutine(Capture());
            _plugin.Log.LogInfo("[capture] started: " + Screen.width + "×" + Screen.height + " at " + FramesPerSecond + " fps into " + _folder);
        }

        void Stop()
        {
            var plugin = _plugin;
            var folder = _folder;
            var count  = _count;
            // The coroutine sees this after its next end-of-frame wait and quits; a
            // captureFramerate of 0 puts game time back on the real clock.
            Active = false;
            Time.captureFramerate = 0;
            // The writer leaves only once the queue is empty and this is false; after the 10 s
            // wait Stop carries on regardless.
            _writing = false;
            _writer?.Join(10000);            // flush the queued frames before the texture goes
            _writer = null;
            if (_frame != null) { UnityEngine.Object.Destroy(_frame); _frame = null; }
            plugin.Log.LogInfo("[capture] stopped: " + count + " frames (" + (count / (float)FramesPerSecond).ToString("0.0") + " s) in " + folder);
        }

        System.Collections.IEnumerator Capture()
        {
            var end = new WaitForEndOfFrame();
            while (Active)
            {
                yield return end;                // after the frame is drawn, which is what ReadPixels reads
                // Stop may have run while this waited for the frame to end.
                if (!Active) yield break;
                try
                {
                    int w = Screen.width, h = Screen.height;
                    // Rebuilt when the window size changes; RGB24 because JPEG keeps no alpha.
                    if (_frame == null || _frame.width != w || _frame.height != h)
                    {
                        if (_frame != null) UnityEngine.Object.Destroy(_frame);
                        _frame = new Texture2D(w, h, TextureFormat.RGB24, false) { hideFlags = HideFlags.HideAndDontSave };
                    }
                    _frame.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                    _frame.Apply(updateMipmaps: false);
                    var jpg = _frame.EncodeToJPG(92);

                    // Writing the file is slow, so a worker writes the queued files in order; the loop waits
                    // while the queue is long so it stays small.
                    lock (_pending) _pending.Enqueue(new KeyValuePair<string, byte[]>(
                        System.IO.Path.Combine(_folder, (++_count).ToString("00000") + ".jpg"), jpg));
                    for (;;)
                    {
                        int queued;
                        lock (_pending) queued = _pending.Count;
                        // At 90 queued frames, three seconds of footage, the game thread blocks in
                        // 5 ms naps; with the fixed capture step the recording's timing is
                        // unaffected.
                        if (queued < 90) break;
                        Thread.Sleep(5);
                    }
                }
                catch (Exception ex) { _plugin.Log.LogWarning("[capture] " + ex.Message); Stop(); yield break; }
            }
        }

        void Write()
        {
            for (;;)
            {
                KeyValuePair<string, byte[]> item = default(KeyValuePair<string, byte[]>);
                bool have;
                lock (_pending) { have = _pending.Count > 0; if (have) item = _pending.Dequeue(); }
                if (!have) { if (!_writing) return; Thread.Sleep(2); continue; }
                // A failed write drops that one file, leaving a gap in the numbering.
                try { System.IO.File.WriteAllBytes(item.Key, item.Value); }
                catch (Exception) { /* one frame lost */ }
            }
        }
    }
}
