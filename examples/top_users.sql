SELECT user_id, count() AS purchases, sum(amount) AS total
FROM analytics.events
WHERE kind = 'purchase'
GROUP BY user_id
ORDER BY total DESC
LIMIT 10
