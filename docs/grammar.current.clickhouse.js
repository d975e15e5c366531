const current = require('./tree-sitter/current_grammar.js')

module.exports = grammar({
  name: 'zendeto_current_clickhouse_docs',
  word: $ => $.identifier,
  extras: $ => [/\s/, $._comment],
  conflicts: current.conflicts,
  inline: current.inline,
  rules: {
    ...current.rules,

    // ClickHouse steps. The mapper reads the parts of most of them by node type, not by field.
    _dialect_step: $ => choice($.prewhere_step, $.sample_step, $.array_join_step, $.limit_by_step, $.settings_step,
      $.format_step),
    prewhere_step: $ => seq('prewhere', '(', $.scalar_expr, ')'),
    sample_step: $ => seq('sample', '(', $.scalar_expr, ')'),
    array_join_step: $ => seq(field('method', alias(choice('arrayJoin', 'leftArrayJoin'), $.step_method)),
      '(', field('expression', $.scalar_expr), optional(seq(current.arrow, field('alias', $.identifier))), ')'),
    limit_by_step: $ => seq('limitBy', '(', $.scalar_expr, repeat(seq(',', $.scalar_expr)), ')'),
    settings_step: $ => seq('settings', '(', $.settings_assignment, repeat(seq(',', $.settings_assignment)), ')'),
    settings_assignment: $ => seq($.identifier, '=', $.scalar_expr),
    format_step: $ => seq('format', '(', $.identifier, ')'),
  },
})
