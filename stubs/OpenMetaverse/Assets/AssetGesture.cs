// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// A gesture in its text format, one value a line: version (2), key, mask, trigger, replacement text,
// step count, then per step its type and data: animation (name, asset id, flags; flag 1 = stop),
// sound (name, asset id, flags), chat (text, flags), wait (seconds, flags).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OpenMetaverse.Assets
{
    public abstract class GestureStep
    {
        public abstract GestureStepType GestureStepType { get; }
    }

    public class GestureStepAnimation : GestureStep
    {
        public string Name = string.Empty;
        public UUID ID;
        public bool AnimationStart = true;

        public override GestureStepType GestureStepType
        {
            get { return GestureStepType.Animation; }
        }
    }

    public class GestureStepSound : GestureStep
    {
        public string Name = string.Empty;
        public UUID ID;

        public override GestureStepType GestureStepType
        {
            get { return GestureStepType.Sound; }
        }
    }

    /// <summary>
    /// This class is internal here, unlike libopenmetaverse, where GestureStepChat is public. Code
    /// outside this assembly can therefore build or cast to animation and sound steps only.
    /// </summary>
    internal class GestureStepChat : GestureStep
    {
        public string Text = string.Empty;

        public override GestureStepType GestureStepType
        {
            get { return GestureStepType.Chat; }
        }
    }

    /// <summary>
    /// libopenmetaverse's wait step holds WaitForAnimation, WaitForTime and WaitTime. This stub
    /// keeps only the seconds and the raw flag word, which Encode writes back unchanged.
    /// </summary>
    internal class GestureStepWait : GestureStep
    {
        public float Seconds;
        public uint Flags;

        public override GestureStepType GestureStepType
        {
            get { return GestureStepType.Wait; }
        }
    }

    public class AssetGesture : Asset
    {
        private const uint AnimationStopFlag = 0x01;

        public List<GestureStep> Sequence = new List<GestureStep>();

        /// <summary>
        /// libopenmetaverse exposes the trigger key, key mask, trigger and replacement text as
        /// public fields (TriggerKey, TriggerKeyMask, Trigger, ReplaceWith). Here they are private,
        /// so callers can only round-trip them through Decode and Encode.
        /// </summary>
        private int mVersion = 2;
        private byte mKey;
        private uint mMask;
        private string mTrigger = string.Empty;
        private string mReplaceWith = string.Empty;

        public AssetGesture(UUID assetID, byte[] assetData) : base(assetID, assetData)
        {
        }

        public override bool Decode()
        {
            Sequence = new List<GestureStep>();
            if (AssetData == null || AssetData.Length == 0)
                return false;

            try
            {
                LindenTextReader r = new LindenTextReader(Encoding.UTF8.GetString(AssetData));
                mVersion = int.Parse(Line(r), CultureInfo.InvariantCulture);
                mKey = byte.Parse(Line(r), CultureInfo.InvariantCulture);
                mMask = uint.Parse(Line(r), CultureInfo.InvariantCulture);
                mTrigger = Line(r);
                mReplaceWith = Line(r);
                int count = int.Parse(Line(r), CultureInfo.InvariantCulture);

                for (int i = 0; i < count; i++)
                {
                    GestureStepType type = (GestureStepType)int.Parse(Line(r), CultureInfo.InvariantCulture);
                    switch (type)
                    {
                        case GestureStepType.Animation:
                            GestureStepAnimation animation = new GestureStepAnimation();
                            animation.Name = Line(r);
                            animation.ID = new UUID(Line(r));
                            animation.AnimationStart = (uint.Parse(Line(r), CultureInfo.InvariantCulture) & AnimationStopFlag) == 0;
                            Sequence.Add(animation);
                            break;
                        case GestureStepType.Sound:
                            GestureStepSound sound = new GestureStepSound();
                            sound.Name = Line(r);
                            sound.ID = new UUID(Line(r));
                            Line(r); // flags
                            Sequence.Add(sound);
                            break;
                        case GestureStepType.Chat:
                            GestureStepChat chat = new GestureStepChat();
                            chat.Text = Line(r);
                            Line(r); // flags
                            Sequence.Add(chat);
                            break;
                        case GestureStepType.Wait:
                            GestureStepWait wait = new GestureStepWait();
                            wait.Seconds = float.Parse(Line(r), CultureInfo.InvariantCulture);
                            wait.Flags = uint.Parse(Line(r), CultureInfo.InvariantCulture);
                            Sequence.Add(wait);
                            break;
                        default:
                            return false;
                    }
                }
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        private static string Line(LindenTextReader r)
        {
            string line = r.NextRaw();
            if (line == null)
                throw new FormatException("Gesture ends early");
            return line.TrimEnd('\r');
        }

        public override void Encode()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(mVersion).Append('\n');
            sb.Append(mKey).Append('\n');
            sb.Append(mMask).Append('\n');
            sb.Append(mTrigger).Append('\n');
            sb.Append(mReplaceWith).Append('\n');
            sb.Append(Sequence.Count).Append('\n');
            foreach (GestureStep step in Sequence)
            {
                sb.Append((int)step.GestureStepType).Append('\n');
                switch (step.GestureStepType)
                {
                    case GestureStepType.Animation:
                        GestureStepAnimation animation = (GestureStepAnimation)step;
                        sb.Append(animation.Name).Append('\n');
                        sb.Append(animation.ID).Append('\n');
                        sb.Append(animation.AnimationStart ? 0 : AnimationStopFlag).Append('\n');
                        break;
                    case GestureStepType.Sound:
                        GestureStepSound sound = (GestureStepSound)step;
                        sb.Append(sound.Name).Append('\n');
                        sb.Append(sound.ID).Append('\n');
                        sb.Append("0\n");
                        break;
                    case GestureStepType.Chat:
                        sb.Append(((GestureStepChat)step).Text).Append('\n');
                        sb.Append("0\n");
                        break;
                    case GestureStepType.Wait:
                        GestureStepWait wait = (GestureStepWait)step;
                        sb.Append(wait.Seconds.ToString("0.000000", CultureInfo.InvariantCulture)).Append('\n');
                        sb.Append(wait.Flags).Append('\n');
                        break;
                }
            }
            AssetData = Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
