/*
 * Holds named numeric parameters for the CNS solver in a case-sensitive dictionary that every new
 * instance seeds from a fixed default table. Callers can overlay values with LoadFrom or Set. They
 * read them as raw doubles (D), as booleans (B: nonzero is true) or as rounded integers (I). Clone
 * copies every current value into a fresh instance, so changes to the copy do not reach the
 * source.
 */
using System;
using System.Collections.Generic;

namespace Start.Nesting.Cns
{
    /// <summary>
    /// CNS 求解参数集合。
    /// 仅承载 double 形式参数，bool 参数使用 0/1 表示。
    /// </summary>
    internal sealed class CnsParameters
    {
        /// <summary>
        /// Each instance starts from this table. The values are stored as doubles, so both counts
        /// and flags go through the typed readers below.
        /// </summary>
        private static readonly (string Key, double Value)[] Defaults = new[]
        {
            ("enable_last_compaction", 1.0),
            ("enable_last_postop", 1.0),
            ("nb_iterations_before_postop", 30.0),
            ("nb_strips_first", 40.0),
            ("nb_iterations_first", 5.0),
            ("nb_strips_default", 80.0),
            ("nb_iterations_default", 1000.0),
            ("nb_strips_filling_advanced", 150.0),
            ("enable_flip", 1.0),
            ("enable_tiling", 1.0),
            ("enable_oblique_tiling", 1.0),
            ("enable_pentagon_tiling", 1.0),
            ("enable_oblique_pentagon_tiling", 1.0),
            ("enable_composite_tiling", 1.0),
            ("enable_common_cut_tiling", 1.0),
            ("enable_recursive_tiling", 0.0),
            ("nb_iterations_before_tiling", 5.0),
            ("nb_iterations_before_partial_multi_fill_tiling", 300.0),
            ("enable_rectangle", 1.0),
            ("force_rectangle", 0.0),
            ("tooling_with_rectangle", 1.0),
            ("nb_rectangle_try", 10.0),
            ("nb_iterations_before_rectangle_advance", 80.0),
            ("nb_iterations_before_rectangle_dual", 1000000.0),
            ("nb_rectangle_advance_try", 50.0),
            ("nb_iterations_before_tiling_evaluated", 50.0),
            ("enable_common_cut_filling", 1.0),
            ("enable_common_cut_one_by_one", 1.0),
            ("enable_common_cut_refiner", 1.0),
            ("nb_iterations_before_common_cut_refiner", 5.0),
            ("nb_iterations_before_common_cut_advanced_refiner", 40.0),
            ("nb_iterations_before_common_cut_one_by_one", 25.0),
            ("nesting_offset_ratio", 0.5),
            ("nb_iterations_before_advanced_nesting", 90.0),
            ("nb_iterations_before_expert_nesting", 120.0),
            ("nb_iterations_before_small_rotation_nesting", 150.0),
            ("enable_nesting_boost", 0.0),
            ("nesting_pow_boost", 1.2),
            ("nesting_max_context_size", 1.34217728E+8),
            ("enable_enlarge_and_postop", 1.0),
            ("enable_rotate_compact_postop", 1.0),
            ("nb_iterations_before_enlarge", 30.0),
            ("nb_iterations_before_enlarge_tiling", 80.0),
            ("nb_iterations_before_rotate_compact_postop", 60.0),
            ("default_enlarge", 0.0125),
            ("enable_beam", 1.0),
            ("beam_frequency_ratio", 1.0),
            ("beam_flip_frequency_ratio", 0.25),
            ("beam_width", 10.0),
            ("beam_buckets_per_part", 2.0),
            ("enable_filter", 0.0),
            ("nb_iterations_before_beam_advanced", 300.0),
            ("beam_advanced_width", 25.0),
            ("nb_iterations_before_beam_expert", 4000.0),
            ("beam_expert_width", 60.0),
            ("beam_distinct_angle", 15.0),
            ("nb_iterations_before_cut_nesting", 100.0),
            ("cut_nesting_probabilty", 0.5),
            ("enable_database_float_filler", 1.0),
            ("nb_iterations_before_float_filler", 90.0),
            ("enable_best_float_filler", 0.0),
            ("nb_max_nested_parts_float_filler", 150.0),
            ("float_filler_reduction_ratio", 0.75),
            ("enable_database", 1.0),
            ("per_worker_database", 0.0),
            ("database_relax_every", 4.0),
            ("adaptative_price_max_random", 0.05),
            ("boost_price_max_random", 0.25),
            ("combined_price_frequency", 1.0),
            ("linear_price_frequency", 1.0),
            ("boost_price_frequency", 1.0),
            ("linear_fill_frequency", 0.5),
            ("simple_fill_frequency", 0.2),
            ("random_price_frequency", 1.0),
            ("nb_iterations_before_relaxed_mono", 150.0),
            ("mono_relaxed_frequency", 0.75),
            ("mono_relaxed_max_bonus", 0.03),
            ("max_dual_ratio", 4.0),
            ("enable_common_cut_nesting", 1.0),
            ("nb_iterations_before_common_cut_full_beautifier", 25.0),
            ("enable_common_cut_relax_objective", 1.0),
            ("enable_common_cut_repair", 1.0),
            ("max_cutting_cost_ratio", 1.0),
            ("min_cutting_cost_ratio", 0.0),
            ("use_old_evaluation_ratio", -1.0),
            ("enable_multi_sheet", 1.0),
            ("enable_beautifier", 1.0),
            ("enable_beautifier_optimizer", 1.0),
            ("enable_beautifier_shear", 1.0),
            ("enable_beautifier_renest_small_parts", 1.0),
            ("enable_beautifier_multiplicity", 1.0),
            ("enable_beautifier_intermediate", 1.0),
            ("nb_iterations_before_intermediate_beautifier", 30.0),
            ("enable_beautifier_common_cut", 1.0),
            ("enable_beautifier_improve_common_cut", 1.0),
            ("enable_beautifier_floating", 1.0),
            ("enable_beautifier_reorganizer", 1.0),
            ("nb_iterations_before_beautifier_advanced", 30.0),
            ("nb_iterations_before_free_parts", 25.0),
            ("try_fill_free_parts", 1.0),
            ("use_multitorch_tiling", 1.0),
            ("use_clusters", 1.0),
            ("force_nb_max_active_parts", 0.0),
            ("force_single_orientation_tiling", 0.0),
            ("force_single_orientation_asit", 0.0),
            ("enable_multi_thread", 1.0),
            ("nb_max_threads", 1.0),
            ("limited", 0.0),
            ("verbose", 0.0),
            ("limited_intermediate", 1.0),
            ("detect_overlap", 0.0),
            ("trace_nesting", 0.0),
            ("trace_solution", 0.0),
            ("trace_best_solution", 0.0),
            ("trace_dxf", 0.0),
            ("stable_results", 0.0),
            ("cerr_log_level", 1.0),
            ("html_log_level", 0.0),
            ("check_nestings", 0.0),
        };

        /// <summary>
        /// Keys are compared ordinally and case-sensitively, so "Verbose" does not find "verbose".
        /// </summary>
        private readonly Dictionary<string, double> _values = new Dictionary<string, double>(StringComparer.Ordinal);

        public CnsParameters()
        {
            foreach (var kv in Defaults) _values[kv.Key] = kv.Value;
        }

        /// <summary>
        /// The new instance is seeded with the defaults and then overwritten with every current
        /// value, including keys that are not in the default table.
        /// </summary>
        public CnsParameters Clone()
        {
            var c = new CnsParameters();
            c.LoadFrom(_values);
            return c;
        }

        /// <summary>
        /// A null source is ignored. Keys missing from the defaults are added rather than rejected.
        /// Returning this allows chained calls such as new CnsParameters().LoadFrom(x).
        /// </summary>
        public CnsParameters LoadFrom(Dictionary<string, double> values)
        {
            if (values == null) return this;
            foreach (var kv in values) _values[kv.Key] = kv.Value;
            return this;
        }

        /// <summary>
        /// This yields the live dictionary, so later Set or LoadFrom calls show up in an
        /// enumeration taken earlier.
        /// </summary>
        public IEnumerable<KeyValuePair<string, double>> All { get { return _values; } }

        public double D(string key)
        {
            double v;
            if (!_values.TryGetValue(key, out v))
                throw new KeyNotFoundException("CNS 参数不存在: " + key);
            return v;
        }

        public bool B(string key) { return D(key) != 0.0; }
        /// <summary>
        /// Rounding uses to-even: 2.5 gives 2 and 3.5 gives 4. Values beyond the int range are not
        /// checked before the cast.
        /// </summary>
        public int I(string key) { return (int)Math.Round(D(key)); }

        /// <summary>
        /// Any key may be set, including new ones. It is stored as given, with no range check.
        /// </summary>
        public void Set(string key, double value) { _values[key] = value; }
    }
}
