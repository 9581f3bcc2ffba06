/*
 * Plays tracker modules through the optional native libopenmpt library, behind the same song
 * interface as the built-in replayer. Available loads the DLL once from the music folder, and
 * Extensions, Load and Probe all check it first. Load builds a module from an in-memory file, sets
 * it to play once and reads its title. Render then pulls interleaved stereo frames until the
 * module runs out, and Dispose releases the native handle.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

namespace AmigaWinLauncher
{
    // LibOpenMPT for tracker formats whose volume commands, filters, macros and effect memory
    // are outside the native ProTracker replayer. The DLL is optional; without it the native
    // player remains the fallback.
    sealed class OpenMptSong : ISong, IDisposable {
        public string Title { get; private set; }
        public bool Ended { get; private set; }
        /// <summary>
        /// Null until the first load attempt, then cached; a missing DLL file returns false without
        /// caching, so the check is repeated on later calls.
        /// </summary>
        static bool? loaded;
        /// <summary>
        /// Cached lowercase extension list, filled once the DLL is available.
        /// </summary>
        static string[] extensions;
        const string Dll = "libopenmpt.dll";
        /// <summary>
        /// Loading the DLL by full path first lets the later imports, which name it only by file
        /// name, bind to that copy.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr openmpt_module_create_from_memory2(byte[] data, UIntPtr size, IntPtr logf, IntPtr logu, IntPtr errf, IntPtr erru, out int error, IntPtr errmsg, IntPtr ctls);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] static extern void openmpt_module_destroy(IntPtr mod);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] static extern UIntPtr openmpt_module_read_interleaved_stereo(IntPtr mod, int rate, UIntPtr count, short[] buf);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] static extern int openmpt_module_set_repeat_count(IntPtr mod, int count);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] static extern int openmpt_module_set_render_param(IntPtr mod, int param, int value);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr openmpt_module_get_metadata(IntPtr mod, [MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] static extern IntPtr openmpt_get_supported_extensions();
        [DllImport(Dll, CallingConvention=CallingConvention.Cdecl)] static extern void openmpt_free_string(IntPtr s);
        /// <summary>
        /// Native module handle; zero before creation and after Dispose, which turns Render into
        /// silence.
        /// </summary>
        IntPtr mod;
        public static bool Available {
            get {
                if (loaded != null) return loaded.Value;
                string p = Path.Combine(ToolSetup.MusicDir, Dll);
                if (!File.Exists(p)) return false;
                try { loaded = LoadLibraryEx(p, IntPtr.Zero, 0x8) != IntPtr.Zero; } catch { loaded = false; }
                return loaded.Value;
            }
        }
        public static string[] Extensions {
            get {
                if (extensions != null) return extensions;
                // Returns a new empty array without caching, so a DLL that appears later is still
                // picked up.
                if (!Available) return new string[0];
                // The library returns one semicolon-separated string; it is freed after copying,
                // empty entries are dropped and a failing call caches an empty list.
                try { IntPtr p=openmpt_get_supported_extensions(); string s=Marshal.PtrToStringAnsi(p)??""; openmpt_free_string(p); extensions=s.Split(';').Where(e=>e.Length>0).Select(e=>e.ToLowerInvariant()).ToArray(); } catch { extensions=new string[0]; }
                return extensions;
            }
        }
        OpenMptSong(IntPtr m, string title) { mod = m; Title = title; }
        public static OpenMptSong Load(byte[] data, string fallbackTitle) {
            if (!Available) return null;
            try {
                int error;
                // Null is returned on a zero handle or any exception; the error code is not
                // examined.
                IntPtr m = openmpt_module_create_from_memory2(data, (UIntPtr)data.Length, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out error, IntPtr.Zero, IntPtr.Zero);
                if (m == IntPtr.Zero) return null;
                // A repeat count of 0 plays the module once, so the read in Render eventually
                // comes up short and sets Ended.
                openmpt_module_set_repeat_count(m, 0);
                openmpt_module_set_render_param(m, 2, 70);
                string title = "";
                IntPtr t = openmpt_module_get_metadata(m, "title");
                // An empty or whitespace title falls back to the caller's name.
                if (t != IntPtr.Zero) { title = (Marshal.PtrToStringAnsi(t) ?? "").Trim(); openmpt_free_string(t); }
                return new OpenMptSong(m, title.Length > 0 ? title : fallbackTitle);
            } catch { return null; }
        }
        /// <summary>
        /// Creates and immediately disposes a module only to test that the data parses; title is
        /// empty when parsing fails or the module has no title.
        /// </summary>
        public static bool Probe(byte[] data, out string title) {
            title = "";
            var s = Load(data, "");
            if (s == null) return false;
            title = s.Title; s.Dispose(); return true;
        }
        /// <summary>
        /// buf must hold frames * 2 shorts.
        /// </summary>
        public void Render(short[] buf, int frames, float gain) {
            int read = 0;
            if (mod != IntPtr.Zero && !Ended) {
                read = (int)(uint)openmpt_module_read_interleaved_stereo(mod, ModPlayer.Rate, (UIntPtr)frames, buf);
                // A short read marks the end; later calls skip the library and output only
                // silence.
                if (read < frames) Ended = true;
            }
            // Scales by gain * 1.4 and clamps, e.g. 30000 at gain 1 gives 42000, clipped to 32767.
            for (int i = 0; i < read * 2; i++) buf[i] = (short)Compat.Clamp((int)(buf[i] * gain * 1.4f), -32768, 32767);
            for (int i = read * 2; i < frames * 2; i++) buf[i] = 0;
        }
        /// <summary>
        /// Safe to call twice, since the handle is cleared after destroying.
        /// </summary>
        public void Dispose() { if (mod != IntPtr.Zero) { try { openmpt_module_destroy(mod); } catch { } mod=IntPtr.Zero; } }
    }
}
