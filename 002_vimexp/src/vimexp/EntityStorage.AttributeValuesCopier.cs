/*
 * Records, for each entity, the first EntityAttribValue row id and the number of rows written for
 * it, so that a copy can later replay that contiguous range for another entity. OnEavAdded
 * receives every inserted row. When the entity id changes, the run that just ended is stored.
 * GetEavDescForCopy closes the open run before it looks up the source.
 */
using amazon.lib;
using SQLite;
using System.Collections.Generic;
using ralveto.db;

namespace vimexp
{
    public partial class EntityStorage
    {
        public struct EavDesc
        {
            public int eavId;
            public int eavCount;
        }

        public class EavDescCache
        {
            private readonly Dictionary<int, EavDesc> _eavIds = new Dictionary<int, EavDesc>(100000);
            private int _currentEntityId;
            private int _startingEavId;
            private int _currentEavId;
            private bool _shouldAddEavDesc = true;

            public void Clear()
            {
                _eavIds.Clear();
                _shouldAddEavDesc = false;
            }

            private void OnNewEntity(int entityId, int eavFirstId)
            {
                if (_shouldAddEavDesc)
                {
                    var desc = new EavDesc
                    {
                        eavId = _startingEavId,
                        eavCount = eavFirstId - _startingEavId
                    };
                    // Dictionary.Add throws if an entity's rows reappear after another entity's
                    // rows, because its id would then be recorded a second time.
                    _eavIds.Add(_currentEntityId, desc);
                }
                _currentEntityId = entityId;
            }

            public void OnEavAdded(int entityId, int eavId)
            {
                _currentEavId = eavId;
                if (_currentEntityId != entityId)
                {
                    OnNewEntity(entityId, eavId);
                    _startingEavId = eavId;
                    _shouldAddEavDesc = true;
                }
            }

            public EavDesc GetEavDescForCopy(int instanceEntityId, int sourceEntityId)
            {
                //возможен случай, когда данные о последнем атрибуте еще неизвестны (потому что новый еще не начался)
                OnNewEntity(instanceEntityId, _currentEavId + 1);
                //после того, как запросили информацию, больше не добавляем её в кэш (если не будет нового атрибута)
                _shouldAddEavDesc = false;
                return _eavIds[sourceEntityId];
            }
        }
    }
}
