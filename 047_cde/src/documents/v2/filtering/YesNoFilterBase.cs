/*
 * A yes/no filter built on YesNoFilterModel, which holds two flags, Yes and No. Pass lets a value
 * through when its matching flag is set or when both flags are equal. YesNoFilterBase creates the
 * model, forwards each model OnChanged to its own OnChanged, and is active only while exactly one
 * flag is set.
 */
namespace documents.v2.filtering
{
    public abstract class YesNoFilterBase : SheetFilterBase
    {
        public YesNoFilterBase()
        {
            Model = new YesNoFilterModel();
            Model.OnChanged += ModelChangedHandler;
        }

        public override bool IsActive => !Model.All;

        public YesNoFilterModel Model { get; }

        public override void Reset()
        {
            base.Reset();

            // Reset and Clear both call Model.Reset with silent false. They therefore raise
            // OnChanged through ModelChangedHandler even if both flags were already false.
            Model.Reset(false);
        }

        private void ModelChangedHandler()
        {
            DispatchOnChangeEvent();
        }

        public override void Clear()
        {
            Model.Reset(false);
        }
    }

    public class YesNoFilterModel
    {
        public bool All => Yes == No;
        public bool Yes { get; private set; }
        public bool No { get; private set; }

        public event System.Action OnChanged;

        public void SetValues(bool yesValue, bool noValue, bool silent = false)
        {
            // Sets both flags and raises at most one event, and only if either flag changed.
            var hasChanges = false;

            if (Yes != yesValue)
            {
                hasChanges = true;
                Yes = yesValue;
            }

            if (No != noValue)
            {
                hasChanges = true;
                No = noValue;
            }

            if (hasChanges && !silent)
            {
                OnChanged?.Invoke();
            }
        }

        public void SetYes(bool value, bool silent = false)
        {
            if (Yes == value)
            {
                return;
            }

            Yes = value;
            if (!silent)
            {
                OnChanged?.Invoke();
            }
        }

        public void SetNo(bool value, bool silent = false)
        {
            if (No == value)
            {
                return;
            }

            No = value;
            if (!silent)
            {
                OnChanged?.Invoke();
            }
        }

        public void Reset(bool silent = false)
        {
            // Unlike the setters, this raises OnChanged unless silent, whether or not a flag
            // changed.
            Yes = false;
            No = false;
            if (!silent)
            {
                OnChanged?.Invoke();
            }
        }

        public bool Pass(bool value)
        {
            // Both false or both true lets everything pass. With Yes true and No false, Pass(true)
            // is true and Pass(false) is false.
            if (All)
            {
                return true;
            }

            if (value && Yes)
            {
                return true;
            }

            if (!value && No)
            {
                return true;
            }

            return false;
        }
    }
}
