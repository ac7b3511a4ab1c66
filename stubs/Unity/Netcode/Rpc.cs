/*
 * Stand-in for Netcode's RPC code generation. In Unity an [Rpc] method is rewritten at build time;
 * here each one is patched at start-up with a Harmony prefix. A call on a peer that must not run
 * it is sent instead (SendTo.Server from a client; SendTo.SpecifiedInParams to the targeted
 * clients), and the receiver runs the original with RpcParams.Receive.SenderClientId filled in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Harmony prefixes on the [Rpc] methods declared by non-abstract NetworkBehaviour types hand a
    /// call to manager.wire instead of running it when the manager is listening and the object is
    /// spawned. A received call then goes through Invoke with the sender id filled in. The
    /// thread-static delivering pair lets that one call pass its prefix, so it is not sent again.
    /// Codec writes each argument as a one-byte tag and its value, and converts received values to
    /// the declared parameter types.
    /// </summary>
    internal static class RpcPatcher
    {
        static bool patched;
        /// <summary>The received call being run here, which its prefix lets through once.</summary>
        [ThreadStatic] static (object Target, MethodBase Method)? delivering;

        internal static void PatchAll()
        {
            if (patched) return;
            patched = true;
            var harmony = new Harmony("casino.netcode.rpc");
            var prefix = new HarmonyMethod(typeof(RpcPatcher).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Types)
                         .Where(t => typeof(NetworkBehaviour).IsAssignableFrom(t) && !t.IsAbstract))
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                             .Where(m => m.GetCustomAttribute<RpcAttribute>() != null))
                    harmony.Patch(method, prefix: prefix);
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Runs before every [Rpc] method: true runs it here, false means it was sent.</summary>
        static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            if (delivering is { } d && ReferenceEquals(d.Target, __instance) && d.Method == __originalMethod)
            {
                delivering = null;
                return true;
            }
            var manager = __instance.NetworkManager;
            if (manager == null || !manager.IsListening || manager.wire == null || !__instance.IsSpawned) return true;
            var target = __originalMethod.GetCustomAttribute<RpcAttribute>()!.Target;
            var rpcParams = __args.OfType<RpcParams>().FirstOrDefault();
            switch (target)
            {
                case SendTo.Server when !manager.IsServer:
                    manager.wire.SendRpc(__instance, (MethodInfo)__originalMethod, __args, null);
                    return false;
                case SendTo.SpecifiedInParams when manager.IsServer:
                    var ids = rpcParams.Send.Target?.ClientIds ?? Array.Empty<ulong>();
                    manager.wire.SendRpc(__instance, (MethodInfo)__originalMethod, __args, ids.Where(id => id != manager.LocalClientId));
                    return ids.Contains(manager.LocalClientId) && manager.IsClient;
                // Every other target, SendTo.Everyone included, only runs on the calling peer here
                // and is never sent. In Netcode, Everyone and the other group targets also reach
                // the remote peers.
                default:
                    return true;
            }
        }

        /// <summary>Runs a received RPC on this peer, with the sender filled in.</summary>
        internal static void Invoke(NetworkBehaviour behaviour, string name, List<object> args, ulong sender)
        {
            var method = behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method?.GetCustomAttribute<RpcAttribute>() == null) return;
            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            var next = 0;
            foreach (var p in parameters)
                values[p.Position] = p.ParameterType == typeof(RpcParams)
                    ? new RpcParams { Receive = new RpcReceiveParams { SenderClientId = sender } }
                    : next < args.Count ? Codec.To(args[next++], p.ParameterType) : null;
            delivering = (behaviour, method);
            try { method.Invoke(behaviour, values); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            finally { delivering = null; }
        }
    }

    /// <summary>The values that travel: primitives, strings, fixed strings and poses.</summary>
    internal static class Codec
    {
        enum Tag : byte { Null, Bool, Int, Long, ULong, Float, Double, String, Fixed32, Fixed64, Fixed4096, Vector3, Quaternion }

        internal static void Write(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)Tag.Null); break;
                case bool v: w.Write((byte)Tag.Bool); w.Write(v); break;
                case int v: w.Write((byte)Tag.Int); w.Write(v); break;
                case long v: w.Write((byte)Tag.Long); w.Write(v); break;
                case ulong v: w.Write((byte)Tag.ULong); w.Write(v); break;
                case float v: w.Write((byte)Tag.Float); w.Write(v); break;
                case double v: w.Write((byte)Tag.Double); w.Write(v); break;
                case string v: w.Write((byte)Tag.String); w.Write(v); break;
                case FixedString32Bytes v: w.Write((byte)Tag.Fixed32); w.Write(v.ToString()); break;
                case FixedString64Bytes v: w.Write((byte)Tag.Fixed64); w.Write(v.ToString()); break;
                case FixedString4096Bytes v: w.Write((byte)Tag.Fixed4096); w.Write(v.ToString()); break;
                case Vector3 v: w.Write((byte)Tag.Vector3); Write(w, v); break;
                case Quaternion q: w.Write((byte)Tag.Quaternion); Write(w, q); break;
                case Enum e: Write(w, Convert.ToInt32(e)); break;
                // Any other type throws here, whereas Netcode can also send types such as arrays
                // and INetworkSerializable structs.
                default: throw new ArgumentException("Netcode can't send a " + value.GetType().Name);
            }
        }

        internal static object Read(BinaryReader r) => (Tag)r.ReadByte() switch
        {
            Tag.Null => null,
            Tag.Bool => r.ReadBoolean(),
            Tag.Int => r.ReadInt32(),
            Tag.Long => r.ReadInt64(),
            Tag.ULong => r.ReadUInt64(),
            Tag.Float => r.ReadSingle(),
            Tag.Double => r.ReadDouble(),
            Tag.String => r.ReadString(),
            Tag.Fixed32 => new FixedString32Bytes(r.ReadString()),
            Tag.Fixed64 => new FixedString64Bytes(r.ReadString()),
            Tag.Fixed4096 => new FixedString4096Bytes(r.ReadString()),
            Tag.Vector3 => ReadVector3(r),
            Tag.Quaternion => ReadQuaternion(r),
            var t => throw new ArgumentException("Unknown value tag " + t),
        };

        internal static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        internal static void Write(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        internal static Vector3 ReadVector3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        internal static Quaternion ReadQuaternion(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>A received value as the type the receiver declares.</summary>
        internal static object To(object value, Type type) =>
            value == null ? (type.IsValueType ? Activator.CreateInstance(type) : null)
            : type.IsInstanceOfType(value) ? value
            : type.IsEnum ? Enum.ToObject(type, value)
            : Convert.ChangeType(value, type);
    }
}
