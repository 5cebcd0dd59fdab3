/*
 * Merges duplicate categories and field types whose ids carry a ditto_reps rep_id prefix, keeping
 * the most recently created one. RemoveDuplicates logs and runs four SQL statements in a fixed
 * order: entries are repointed, then old categories are deleted, then fields are repointed, then
 * old types are deleted. If a delete ran before its matching update, entries or fields would be
 * left pointing at removed rows.
 */
using NLog;
using Evvefen.StripLib.Data;

namespace Evvefen.StripLib.Model
{
    public class Deduplicator
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private SQLCipherContext _conn;

        /// <summary>
        /// Categories match on name, and types match on name and mode. An id qualifies when it
        /// starts with some rep_id followed by a dash, e.g. rep_id 'abc' matches 'abc-17'. Each
        /// WHERE picks rows that reference the older member of a duplicate pair, and the SET
        /// subquery picks the newest other member with the same name.
        /// </summary>
        private string[] _statements = new string[] { 
            @"UPDATE entries  
		    SET category_id = ( 
		      SELECT c1.id 
              FROM 
                categories c1 INNER JOIN categories c2 ON c2.name = c1.name 
                INNER JOIN ditto_reps r1 ON c1.id LIKE r1.rep_id || '-%'
		      WHERE c1.id <> c2.id AND c2.id = category_id 
              ORDER BY c1.created_at DESC
              LIMIT 1
		    ) 
		    WHERE 
		    category_id IN ( 
                SELECT c1.id
                FROM 
                    categories c1 INNER JOIN categories c2 ON (c2.name = c1.name AND c1.id <> c2.id)
                    INNER JOIN ditto_reps r1 ON c1.id LIKE r1.rep_id || '-%'
                    INNER JOIN ditto_reps r2 ON c2.id LIKE r2.rep_id || '-%'
                WHERE
                    c1.created_at < c2.created_at
		    );", @"DELETE FROM categories WHERE id IN ( 
		        SELECT c1.id
                FROM 
                    categories c1 INNER JOIN categories c2 ON (c2.name = c1.name AND c1.id <> c2.id)
                    INNER JOIN ditto_reps r1 ON c1.id LIKE r1.rep_id || '-%'
                    INNER JOIN ditto_reps r2 ON c2.id LIKE r2.rep_id || '-%'
                WHERE
                    c1.created_at < c2.created_at
		    );", @"UPDATE fields 
		    SET type_id = ( 
		      SELECT t1.id 
              FROM 
                types t1 INNER JOIN types t2 ON (t2.name = t1.name AND t2.mode = t1.mode) 
                INNER JOIN ditto_reps r1 ON t1.id LIKE r1.rep_id || '-%'
		      WHERE t1.id <> t2.id AND t2.id = type_id 
              ORDER BY t1.created_at DESC
              LIMIT 1
		    ) 
		    WHERE 
		    type_id IN ( 
                SELECT t1.id
                FROM 
                    types t1 INNER JOIN types t2 ON (t2.name = t1.name AND t2.mode = t1.mode AND t1.id <> t2.id)
                    INNER JOIN ditto_reps r1 ON t1.id LIKE r1.rep_id || '-%'
                    INNER JOIN ditto_reps r2 ON t2.id LIKE r2.rep_id || '-%'
                WHERE
                    t1.created_at < t2.created_at
		    );", @"DELETE FROM types WHERE id IN ( 
                SELECT t1.id
                FROM 
                    types t1 INNER JOIN types t2 ON (t2.name = t1.name AND t2.mode = t1.mode AND t1.id <> t2.id)
                    INNER JOIN ditto_reps r1 ON t1.id LIKE r1.rep_id || '-%'
                    INNER JOIN ditto_reps r2 ON t2.id LIKE r2.rep_id || '-%'
                WHERE
                    t1.created_at < t2.created_at
		    );" 
        };

        public Deduplicator(SQLCipherContext conn) {
            _conn = conn;
        }

        public void RemoveDuplicates() {
            // Statements run one at a time in array order, so the repointing updates finish before
            // the deletes that follow them.
            foreach (string s in _statements) {
                logger.Info("running ddl statement: {0}", s);
                _conn.ExecuteStatement(s);
            }
        }
    }
}
