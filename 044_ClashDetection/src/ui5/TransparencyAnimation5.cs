/*
 * Fades a Graphic's alpha through a list of segments, each with a target alpha and a duration in
 * milliseconds. Awake sums the durations into end and into the animation time in seconds. A linear
 * tween then feeds elapsed milliseconds from 0 to end into UpadateAlpha, which finds the active
 * segment and interpolates toward its alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Graphic))]
    public sealed class TransparencyAnimation5 : Animatable5
    {
        [Serializable]
        private struct Sequence
        {
            public float alpha;
            public int duration;
        }

        [SerializeField] private List<Sequence> sequences;

        private const int start = 0;
        private int end;

        private Graphic holder;

        private void AnalizeData()
        {
            end = sequences.Sum(sequence => sequence.duration);
            // Durations are integers in milliseconds; for example, 200 and 300 give end 500 and an
            // animation time of 0.5 seconds.
            animationTime = end / 1000f;
        }

        [ContextMenu("Animate")]
        private void StartAnimation()
        {
            AnimationState = AnimationStateEnum.ReadyToStart;
        }

        private float GetAlpha(int time)
        {
            time = Mathf.Clamp(time, 0, end);
            int shift = 0;
            // The first segment interpolates from whatever alpha the graphic holds at that call,
            // and each later segment starts from the previous segment's alpha.
            float from = Alpha;
            foreach (var sequence in sequences)
            {
                shift += sequence.duration;
                if(time > shift)
                {
                    from = sequence.alpha;
                    continue;
                }
                // This is the fraction of the current segment done. With segments (1, 200 ms) and
                // (0, 300 ms), time 350 passes the first and then gives (350 - 500 + 300) / 300 =
                // 0.5, so the alpha is 0.5.
                var percentageDone = (float)(time - shift + sequence.duration)/sequence.duration;
                return Mathf.Lerp(from, sequence.alpha, percentageDone);
            }

            // Reached only when the list is empty, since time is clamped to end, which equals the
            // last shift.
            return Alpha;
        }

        protected override object From => start;

        protected override object Target => end;

        protected override void Awake()
        {
            base.Awake();
            holder = GetComponent<Graphic>();
            onUpdateName = "UpadateAlpha";
            easeType = iTween.EaseType.linear;
            AnalizeData();
        }

        private void UpadateAlpha(int t)
        {
            if (sequences.Count == 0)
            {
                return;
            }
            
            var alpha = GetAlpha(t);
            Alpha = alpha;
        }

        private float Alpha
        {
            get => holder.color.a;
            set
            {
                var color = holder.color;
                color.a = value;
                holder.color = color;
            }
        }

        protected override void SetFrom()
        {
            UpadateAlpha(start);
        }

        protected override void SetTarget()
        {
            UpadateAlpha(end);
        }

        public override void Reset()
        {
            base.Reset();
        }
    }
}
