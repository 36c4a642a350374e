/*
 * Declares the managed side of the libretro interface: delegate types that a frontend binds to a
 * core's exported functions, delegate types for the callbacks it hands the core through the
 * retro_set_* functions, and structs the core fills or reads in place. The structs use sequential
 * layout so their field order matches the C declarations and can be passed by pointer. Strings
 * inside them stay IntPtr fields, to be read as native char pointers by the caller rather than
 * converted by the marshaller.
 */
using System;
using System.Runtime.InteropServices;

namespace LorvaRen
{
    // libretro C API (libretro.h): core entry points, frontend callbacks and the structs passed between them.
    // Every function is cdecl; C bool is one byte, size_t is UIntPtr.

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_init();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_deinit();
    /// <summary>
    /// The core writes the struct through the out parameter; its three name fields arrive as raw
    /// native string pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_get_system_info(out retro_system_info info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_get_system_av_info(out retro_system_av_info info);
    /// <summary>
    /// A delegate passed to any retro_set_* function becomes a native function pointer that the
    /// core keeps and calls later, so the caller must hold a managed reference to it for as long as
    /// the core may call it; a collected delegate leaves the core with a dangling pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_set_environment(retro_environment_t cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_set_video_refresh(retro_video_refresh_t cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_set_audio_sample(retro_audio_sample_t cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_set_audio_sample_batch(retro_audio_sample_batch_t cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_set_input_poll(retro_input_poll_t cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_set_input_state(retro_input_state_t cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_set_controller_port_device(uint port, uint device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_reset();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_run();
    /// <summary>
    /// ref passes the struct by pointer, as the C signature expects a const pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool proc_retro_load_game(ref retro_game_info game);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_unload_game();
    /// <summary>
    /// Returns the byte count a buffer handed to proc_retro_serialize needs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UIntPtr proc_retro_serialize_size();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool proc_retro_serialize(IntPtr data, UIntPtr size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool proc_retro_unserialize(IntPtr data, UIntPtr size);
    /// <summary>
    /// The id selects a memory region; a core that lacks that region returns IntPtr.Zero, so
    /// callers check for zero before reading.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr proc_retro_get_memory_data(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UIntPtr proc_retro_get_memory_size(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_cheat_reset();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void proc_retro_cheat_set(uint index, [MarshalAs(UnmanagedType.I1)] bool enabled, IntPtr code);

    /// <summary>
    /// The meaning of data depends on cmd: it may point to a struct to fill, a struct to read or
    /// nothing. The one-byte return tells the core whether the command was handled.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool retro_environment_t(uint cmd, IntPtr data);
    /// <summary>
    /// pitch is the byte length of one row and may be larger than width times the pixel size, so
    /// rows are copied pitch bytes apart.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void retro_video_refresh_t(IntPtr data, uint width, uint height, UIntPtr pitch);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void retro_audio_sample_t(short left, short right);
    /// <summary>
    /// data holds frames stereo pairs, so twice that many interleaved 16-bit samples; the return is
    /// the number of frames taken.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate UIntPtr retro_audio_sample_batch_t(IntPtr data, UIntPtr frames);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void retro_input_poll_t();
    /// <summary>
    /// The return is a button state or an axis value for the given port, device type, index and
    /// control id.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate short retro_input_state_t(uint port, uint device, uint index, uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool retro_set_rumble_state_t(uint port, uint effect, ushort strength);
    // C: void (*)(enum retro_log_level, const char *fmt, ...); cdecl lets the callee ignore the variadic part.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void retro_log_printf_t(int level, IntPtr fmt);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool retro_set_eject_state_t([MarshalAs(UnmanagedType.I1)] bool ejected);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool retro_get_eject_state_t();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate uint retro_get_image_index_t();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] public delegate bool retro_set_image_index_t(uint index);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate uint retro_get_num_images_t();

    /// <summary>
    /// Three native pointers followed by two one-byte bools; the MarshalAs on the bools keeps them
    /// one byte each so the layout lines up with the C struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct retro_system_info
    {
        public IntPtr library_name;
        public IntPtr library_version;
        public IntPtr valid_extensions;
        [MarshalAs(UnmanagedType.I1)] public bool need_fullpath;
        [MarshalAs(UnmanagedType.I1)] public bool block_extract;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct retro_game_geometry
    {
        public uint base_width;
        public uint base_height;
        public uint max_width;
        public uint max_height;
        public float aspect_ratio;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct retro_system_timing
    {
        public double fps;
        public double sample_rate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct retro_system_av_info
    {
        public retro_game_geometry geometry;
        public retro_system_timing timing;
    }

    /// <summary>
    /// Describes the content handed to proc_retro_load_game: path and data are native pointers,
    /// size counts the bytes at data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct retro_game_info
    {
        public IntPtr path;
        public IntPtr data;
        public UIntPtr size;
        public IntPtr meta;
    }

    /// <summary>
    /// A key/value pair of native string pointers, as exchanged through the environment callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct retro_variable
    {
        public IntPtr key;
        public IntPtr value;
    }

    // The leading function pointers of retro_disk_control_callback (and of the _ext_ variant, which starts
    // the same way); the ones after get_num_images are not read.
    [StructLayout(LayoutKind.Sequential)]
    public struct retro_disk_control_callback
    {
        /// <summary>
        /// Raw native function pointers; each can be turned into the matching retro_*_t delegate
        /// above with Marshal.GetDelegateForFunctionPointer before it is called.
        /// </summary>
        public IntPtr set_eject_state;
        public IntPtr get_eject_state;
        public IntPtr get_image_index;
        public IntPtr set_image_index;
        public IntPtr get_num_images;
    }
}
