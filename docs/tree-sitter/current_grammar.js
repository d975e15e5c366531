// Rules shared by the dialect grammars. An entry file spreads `rules` into its own, passes
// `conflicts` and `inline`, and defines `_dialect_step`, the choice of its own query steps.

const sep1 = rule => seq(rule, repeat(seq(',', rule)))
const paren = rule => seq('(', rule, ')')
const predicate = $ => paren(field('predicate', $.scalar_expr))
const typed = $ => field('type', $.inline_table_type)
const steps = $ => repeat(seq('.', field('step', $._step)))
const pipeline = ($, source) =>
  seq(optional(seq(field('bindings', $.with_block), optional($.using_header))), field('source', source), steps($))
const method = ($, ...names) => field('method', alias(choice(...names), $.step_method))
// A query inside a step's parentheses may start with a parenthesized subquery. A statement may
// not: `x.as(y)` would also read as `x.as` followed by `(y)`.
const inner = $ =>
  [optional($.using_header), field('query', choice($.query_expr, alias($._subquery_expr, $.query_expr)))]
const call = $ => [field('function', $.dotted_name), field('arguments', $.scalar_expr_list)]
const accessor = $ => seq('.', field('accessor', choice(alias('asText', $.json_as_text_accessor),
  alias('asInt', $.json_as_int_accessor), alias('asBool', $.json_as_bool_accessor), $.json_as_text_or_accessor)))
// Operators are aliased tokens rather than rules, so that error recovery inserts a MISSING
// closer rather than a MISSING operator.
const binary = ($, level, name, ...operators) => prec.left(level, seq(field('left', $._expr),
  field('operator', alias(choice(...operators), $[name])), field('right', $._expr)))
// The formatter prints `->` as `- >`.
const ARROW = alias(token(/-\s*>/), '->')

module.exports.arrow = ARROW
// After a name in a source, `.` may continue the name or start a step: the next token decides.
module.exports.conflicts = $ => [[$.dotted_name], [$.dotted_name, $.module_qualified_query_source]]
module.exports.inline = $ => [$._step, $._dialect_step]

module.exports.rules = {
  source_file: $ => repeat(choice($.schema_header, $.using_header, $.import_header, $.view_def,
    $.materialized_view_def, $.refresh_materialized_view_stmt, $.drop_materialized_view_stmt, $.table_def,
    $.strict_table_def, $.function_def, $.table_function_def, $.procedure_def, $.call_stmt, $.raw_sql_stmt,
    $.native_routine_wrapper_stmt, $.query_expr, $.value_def, $.type_def, $.extension_def, $.column_recipe_def,
    $.index_def, ';')),

  schema_header: $ => seq('schema', field('schema', $.dotted_name)),
  using_header: $ => seq('using', field('schema', $.dotted_name)),
  import_header: $ => prec.right(seq('import', field('module', $.dotted_name),
    optional(field('aliases', $.import_alias_list)))),
  import_alias_list: $ => seq('{', sep1(field('alias', $.import_alias)), '}'),
  import_alias: $ => seq(field('exported', $.identifier), optional(seq(ARROW, field('local', $.identifier)))),

  view_def: $ => seq('view', field('name', $.dotted_name), '=', field('body', $.query_expr)),
  materialized_view_def: $ => seq('materialized', 'view', field('name', $.identifier), '=',
    field('body', $.query_expr)),
  refresh_materialized_view_stmt: $ => seq('refresh', 'materialized', 'view', field('target', $.dotted_name)),
  drop_materialized_view_stmt: $ => seq('drop', 'materialized', 'view', field('target', $.dotted_name)),

  table_def: $ => seq('table', $._table),
  strict_table_def: $ => seq('strict', 'table', $._table),
  _table: $ => seq(field('name', $.dotted_name),
    field('body', choice($.constrained_table_type_expr, $.configured_table_body))),
  constrained_table_type_expr: $ => seq(field('type', $._table_type),
    optional(field('constraints', $.table_constraints))),
  table_constraints: $ => seq('constraints', '{', field('constraint', $.without_overlaps_constraint), '}'),
  without_overlaps_constraint: $ => seq('withoutOverlaps', '(', field('left', $.identifier), ',',
    field('right', $.identifier), ')'),
  configured_table_body: $ => seq('{', repeat(seq(field('assignment', $.table_option), optional(','))), '}'),
  table_option: $ => seq(field('name', $.identifier), '=', field('value', choice($._table_type, $.number, $.string))),

  function_def: $ => seq('function', $._routine, '=', field('body', $.scalar_expr)),
  table_function_def: $ => seq('table', 'function', $._routine, optional(seq(':', field('return_type', $._table_type))),
    '=', field('body', $.query_expr)),
  procedure_def: $ => seq('procedure', $._routine, field('body', $.procedure_block)),
  _routine: $ => seq(field('name', $.dotted_name), optional(field('parameters', $.parameter_list))),
  parameter_list: $ => paren(optional(sep1(field('parameter', $.parameter)))),
  parameter: $ => seq(field('name', $.identifier), ':', field('type', $.type_name)),
  call_stmt: $ => seq('call', field('name', $.dotted_name), field('arguments', $.scalar_expr_list)),
  raw_sql_stmt: $ => seq('rawSql64', field('payload', $.raw_sql_payload)),
  // Lowest precedence, so that error recovery reads words as identifiers. Base64 of UTF-8 text
  // never starts with `/`, so a payload never reads as a comment.
  raw_sql_payload: $ => token(prec(-1, /[A-Za-z0-9+\/=]+/)),
  native_routine_wrapper_stmt: $ => seq('native', field('kind', choice($.native_clickhouse_routine_kind,
    $.native_function_kind, $.native_procedure_kind, $.native_routine_kind)), field('name', $.dotted_name)),
  native_clickhouse_routine_kind: $ => seq('clickhouse', 'routine'),
  native_function_kind: $ => 'function',
  native_procedure_kind: $ => 'procedure',
  native_routine_kind: $ => 'routine',

  value_def: $ => seq('val', field('name', $.identifier), '=', field('body', $.scalar_expr)),
  type_def: $ => seq('type', field('name', $.identifier), '=', field('body', $._table_type)),
  extension_def: $ => seq('extension', field('receiver', $._table_type), field('body', $.extension_body)),
  extension_body: $ => seq('{', repeat(field('method', $.extension_method)), '}'),
  extension_method: $ => seq(field('name', $.identifier),
    optional(field('parameters', choice($.empty_param_group, $.scalar_param_group))), '=', field('body', $.query_expr)),
  empty_param_group: $ => seq('(', ')'),
  scalar_param_group: $ => paren(sep1(field('parameter', $.parameter))),
  column_recipe_def: $ => seq('column', 'recipe', field('name', $.identifier), 'for', field('receiver', $._table_type),
    '=', field('body', $.query_expr)),
  index_def: $ => seq(optional(field('unique', 'unique')), 'index', field('name', $.identifier), 'on',
    field('table', $.dotted_name), optional(seq('using', field('method', $.identifier))),
    field('expressions', $.scalar_expr_list), optional(seq('where', field('predicate', $.scalar_expr)))),

  procedure_block: $ => seq('{', repeat(field('statement', choice($.variable_def, $.assignment_stmt, $.if_stmt,
    $.case_stmt, $.while_stmt, $.for_stmt, $.loop_stmt, $.return_stmt, $.call_stmt, $.embedded_executable_stmt))), '}'),
  variable_def: $ => seq('var', field('name', $.identifier), ':', field('type', $.type_name),
    optional(seq('=', field('initial_value', $.scalar_expr)))),
  assignment_stmt: $ => seq(field('target', $.dotted_name), ':=', field('value', $.scalar_expr)),
  if_stmt: $ => seq('if', field('condition', $.scalar_expr), field('then_body', $.procedure_block),
    optional(seq('else', field('else_body', $.procedure_block)))),
  case_stmt: $ => seq('case', optional(field('match', $.scalar_expr)), '{',
    repeat(field('when_clause', $.procedure_when_clause)), optional(field('else_clause', $.procedure_else_clause)), '}'),
  procedure_when_clause: $ => seq('when', field('condition', $.scalar_expr), field('body', $.procedure_block)),
  procedure_else_clause: $ => seq('else', field('body', $.procedure_block)),
  while_stmt: $ => seq('while', field('condition', $.scalar_expr), field('body', $.procedure_block)),
  for_stmt: $ => seq('for', field('iterator', $.identifier), 'in', field('query', $.query_expr),
    field('body', $.procedure_block)),
  loop_stmt: $ => seq('loop', field('body', $.procedure_block)),
  return_stmt: $ => prec.right(seq('return', optional(field('value', $.scalar_expr)))),
  embedded_executable_stmt: $ => field('query', $.query_expr),

  // Queries: a source, then `.step` calls.
  query_expr: $ => field('body', choice($.standard_query_expr, $.module_qualified_query_expr)),
  standard_query_expr: $ => pipeline($, $.query_source),
  // An unquoted three-part source, which the mapper rejects with a hint to quote it.
  module_qualified_query_expr: $ => prec.dynamic(1, pipeline($, $.module_qualified_query_source)),
  module_qualified_query_source: $ => seq(field('module', $.identifier), '.', field('namespace', $.identifier), '.',
    field('source', $.identifier)),
  with_block: $ => seq('with', '{', repeat(field('binding', $.with_binding)), '}'),
  with_binding: $ => seq(field('name', $.identifier), '=', optional($.using_header), field('body', $.query_expr)),
  query_source: $ => choice(field('row', $.single_row_relation), field('rows', $.multi_row_relation),
    seq(field('name', $.identifier), field('arguments', $.scalar_expr_list)),
    field('name', choice($.dotted_name, $.quoted_module_query_source))),
  _subquery_expr: $ => field('body', alias($._subquery_pipeline, $.standard_query_expr)),
  _subquery_pipeline: $ => seq(field('source', alias($._subquery, $.query_source)), steps($)),
  _subquery: $ => seq('(', optional($.using_header), field('subquery', $.query_expr), ')'),
  quoted_module_query_source: $ => /"([^"\\\n]|\\.)*"/,
  single_row_relation: $ => seq('{', sep1($.relation_field), '}'),
  relation_field: $ => seq(field('name', $.identifier), ':', field('value', $.scalar_expr)),
  multi_row_relation: $ => seq('<[', sep1($.single_row_relation), ']>'),

  _step: $ => choice($.select_step, $.where_step, $.remove_column_step, $.add_column_step, $.row_shape_step,
    $.distinct_step, $.distinct_on_step, $.group_step, $.join_step, $.apply_step, $.union_step, $.union_all_step,
    $.except_step, $.intersect_step, $.order_by_step, $.limit_step, $.offset_step, $.alias_step, $.qualify_step,
    $.returning_step, $.returning_with_step, $.insert_step, $.update_step, $.delete_step, $.delete_from_step,
    $.merge_into_step, $.sticky_method_invocation, $._dialect_step),
  select_step: $ => seq('select', paren(optional(choice(field('projections', $.projection_list), typed($))))),
  where_step: $ => seq('where', predicate($)),
  remove_column_step: $ => seq('removeColumn', paren(choice(field('columns', $.identifier_list), typed($)))),
  add_column_step: $ => seq('addColumn', paren(choice(field('projections', $.projection_list), typed($)))),
  row_shape_step: $ => seq('rowShape', paren(typed($))),
  distinct_step: $ => 'distinct',
  distinct_on_step: $ => seq('distinctOn', field('expressions', $.scalar_expr_list)),
  group_step: $ => seq('group', '{',
    optional(choice(field('by_clause', $.by_clause), field('typed_by_clause', $.typed_by_clause))),
    optional(field('aggregate_clause', $.aggregate_clause)), optional(field('having_clause', $.having_clause)), '}'),
  by_clause: $ => seq('by', paren(field('columns', $.projection_list))),
  typed_by_clause: $ => seq('by', paren(typed($))),
  aggregate_clause: $ => seq('aggregate', paren(field('aggregates', $.aggregation_list))),
  having_clause: $ => seq('having', predicate($)),
  // `on` is required but for crossJoin, where the mapper rejects it with a message of its own.
  join_step: $ => choice(
    seq(method($, 'innerJoin', 'leftJoin', 'rightJoin', 'fullJoin', 'asofJoin', 'leftAsofJoin'),
      '(', ...inner($), 'on', field('predicate', $.scalar_expr), ')'),
    seq(method($, 'crossJoin'), '(', ...inner($), optional(seq('on', field('predicate', $.scalar_expr))), ')')),
  apply_step: $ => seq(method($, 'crossApply', 'outerApply'), paren(seq(...inner($)))),
  union_step: $ => seq('union', paren(seq(...inner($)))),
  union_all_step: $ => seq('unionAll', paren(seq(...inner($)))),
  except_step: $ => seq('except', paren(seq(...inner($)))),
  intersect_step: $ => seq('intersect', paren(seq(...inner($)))),
  order_by_step: $ => seq('orderBy', paren(field('orderings', $.ordering_list))),
  limit_step: $ => seq('limit',
    paren(seq(field('count', $.scalar_expr), optional(seq(',', field('offset', $.scalar_expr)))))),
  offset_step: $ => seq('offset', paren(field('count', $.scalar_expr))),
  alias_step: $ => seq('as', paren(field('alias', choice($.identifier, $.string)))),
  qualify_step: $ => seq('qualify', predicate($)),
  returning_step: $ => seq('returning', paren(field('projections', $.projection_list))),
  returning_with_step: $ => seq('returningWith', '(', field('old_alias', $.identifier), ',',
    field('new_alias', $.identifier), optional(seq(',', field('projections', $.projection_list))), ')'),
  insert_step: $ => seq('insert', paren(field('target', $.identifier))),
  update_step: $ => seq('update', '{', 'into', field('target', $.identifier),
    optional(seq('set', paren(field('assignments', $.projection_list)))), optional(seq('where', predicate($))), '}'),
  delete_step: $ => 'delete',
  delete_from_step: $ => seq('deleteFrom', paren(field('target', $.identifier))),
  merge_into_step: $ => seq('mergeInto', paren(field('target', $.identifier)), '{', field('on_clause', $.on_clause),
    optional(field('matched_update_clause', $.matched_update_clause)),
    optional(field('not_matched_insert_clause', $.not_matched_insert_clause)), '}'),
  on_clause: $ => seq('on', predicate($)),
  matched_update_clause: $ => seq('whenMatchedUpdate', paren(field('assignments', $.projection_list))),
  not_matched_insert_clause: $ => seq('whenNotMatchedInsert', paren(field('columns', $.identifier_list))),
  sticky_method_invocation: $ => seq(field('name', $.identifier), field('arguments', $.scalar_expr_list)),

  // Lists. Only `scalar_expr_list` holds its parentheses.
  scalar_expr_list: $ => paren(optional(sep1(field('expression', $.scalar_expr)))),
  projection_list: $ => sep1(field('projection', choice($.column_expr, $.named_column_expr))),
  aggregation_list: $ => sep1(field('aggregation', choice($.column_expr, $.named_column_expr))),
  identifier_list: $ => sep1(field('identifier', $.identifier)),
  column_expr: $ => field('expression', $.scalar_expr),
  named_column_expr: $ => seq(field('expression', $.scalar_expr), ARROW, field('alias', $.identifier)),
  ordering_list: $ => sep1(field('ordering', $.directed_sort_expr)),
  directed_sort_expr: $ => seq(field('expression', $.qualified_directed_sort_target),
    field('direction', alias(choice('asc', 'desc'), $.sort_direction))),
  // Each segment keeps its dot, so the token after a dot tells `asc`/`desc` from a segment.
  qualified_directed_sort_target: $ => repeat1(seq(field('segment', $.identifier), '.')),

  // Table types.
  _table_type: $ => choice($.inline_table_type, $.type_name, $.table_type_expr),
  inline_table_type: $ => seq('[', optional(sep1(field('column', $.column_def))), ']'),
  column_def: $ => seq(field('name', $.identifier), ':', field('type', $.type_name)),
  table_type_expr: $ => seq(field('part', $.table_type_term),
    repeat1(seq(field('part', $.table_type_operator), field('part', $.table_type_term)))),
  table_type_term: $ => choice(field('inline_type', $.inline_table_type), field('named_type', $.type_name)),
  // The formatter prints `++` and `--` as `+ +` and `- -`.
  table_type_operator: $ => field('operator', choice(alias(token(/\+\s*\+/), $.table_type_union_operator),
    alias(token(/-\s*-/), $.table_type_difference_operator), alias('&&', $.table_type_intersection_operator))),
  type_name: $ => seq(field('segment', $.identifier),
    repeat(seq(field('qualifier', alias('.', $.type_name_qualifier)), field('segment', $.identifier))),
    optional(field('arguments', $.type_arguments))),
  type_arguments: $ => paren(optional(sep1(field('argument', $.type_arg)))),
  type_arg: $ => choice(field('type', $.type_name), field('number', $.number), field('string', $.string)),

  // Expressions, lowest precedence first.
  scalar_expr: $ => field('body', $._expr),
  _expr: $ => choice($.logical_or_expr, $.logical_and_expr, $.comparison_expr, $.additive_expr, $.multiplicative_expr,
    $.unary_minus_expr, $.dotted_name, $.scalar_call, $.aggregation_expr, $.window_expr, $.parenthesized_expr,
    alias('*', $.star_expr), $.literal, $.number, $.string, $.case_expr, $.relative_json_path, $.json_table_descriptor),
  logical_or_expr: $ => binary($, 1, 'logical_or_operator', 'or', 'xor'),
  logical_and_expr: $ => binary($, 2, 'logical_and_operator', 'and'),
  comparison_expr: $ => binary($, 3, 'comparison_operator', '==', '!=', '>=', '<=', '<', '>', 'like'),
  additive_expr: $ => binary($, 4, 'additive_operator', '+', '-', '&'),
  multiplicative_expr: $ => binary($, 5, 'multiplicative_operator', '*', '/', '%', '^'),
  unary_minus_expr: $ => prec(6, seq(field('operator', alias('-', $.unary_operator)), field('operand', $._expr))),
  parenthesized_expr: $ => paren(field('expression', $._expr)),
  scalar_call: $ => seq(...call($), repeat(accessor($))),
  aggregation_expr: $ => seq(...call($), '.', 'filter', paren(field('filter', $.scalar_expr)), repeat(accessor($))),
  window_expr: $ => seq(...call($), '.', 'over', '{', optional(field('partition_clause', $.partition_clause)),
    optional(field('order_clause', $.order_clause)), '}'),
  json_as_text_or_accessor: $ => seq('asTextOr', paren(field('fallback', $.scalar_expr))),
  partition_clause: $ => seq('partitionBy', field('expressions', $.scalar_expr_list)),
  order_clause: $ => seq('orderBy', paren(field('orderings', $.ordering_list))),
  case_expr: $ => seq('case', repeat1(field('when_clause', $.case_when_expr)),
    optional(seq('else', field('else_expression', $.scalar_expr))), 'end'),
  case_when_expr: $ => seq('when', field('condition', $.scalar_expr), 'then', field('value', $.scalar_expr)),
  relative_json_path: $ => seq('$', repeat(seq('.', field('segment', $.json_table_path_segment)))),
  json_table_descriptor: $ => seq('[', sep1(field('field', $.json_table_descriptor_field)), ']'),
  json_table_descriptor_field: $ => seq(field('name', $.identifier), ARROW, field('path', $.json_table_relative_path)),
  json_table_relative_path: $ => seq('$', repeat(seq('.', field('segment', $.json_table_path_segment))),
    optional(seq('.', field('accessor', choice(alias('asText', $.json_table_as_text_accessor),
      alias('asInt', $.json_table_as_int_accessor), alias('asBool', $.json_table_as_bool_accessor)))))),
  json_table_path_segment: $ => field('member', alias($.identifier, $.json_table_path_member)),

  dotted_name: $ => seq(field('segment', $.identifier), repeat(seq('.', field('segment', $.identifier)))),
  literal: $ => choice('TRUE', 'FALSE', 'NULL', 'true', 'false', 'null'),
  number: $ => /\d+(\.\d+)?/,
  string: $ => /'([^']|'')*'/,
  identifier: $ => /[\p{L}_][\p{L}\p{Nd}_]*/,
  _comment: $ => token(choice(seq('//', /.*/), seq('/*', /[^*]*\*+([^/*][^*]*\*+)*/, '/'))),
}
