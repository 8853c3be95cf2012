-- The tables that Unpack Monitor's SQL names. stubs/start.sh loads this file into each of the
-- databases unpacker-db, forum-db and help-database.

-- Window1.Registered, downloadUpdate and NotifyUserOnUpdate (unpacker-db)
CREATE TABLE IF NOT EXISTS UserRegistration (
    id INT AUTO_INCREMENT PRIMARY KEY,
    timestamp VARCHAR(64),
    status VARCHAR(32),
    version VARCHAR(16)
);

-- ErrorLogger.noteError with storeInDb (unpacker-db)
CREATE TABLE IF NOT EXISTS ErrorLog (
    id INT AUTO_INCREMENT PRIMARY KEY,
    timestamp DATETIME,
    type VARCHAR(16),
    message TEXT
);

-- Window1.CreateNewThread, the bug forum (forum-db)
CREATE TABLE IF NOT EXISTS phpbb_topics (
    topic_id INT AUTO_INCREMENT PRIMARY KEY,
    forum_id INT,
    topic_title VARCHAR(255),
    topic_poster INT,
    topic_time BIGINT,
    topic_first_post_id INT,
    topic_first_poster_name VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS phpbb_posts (
    post_id INT AUTO_INCREMENT PRIMARY KEY,
    topic_id INT,
    forum_id INT,
    poster_id INT,
    poster_ip VARCHAR(40),
    post_time BIGINT,
    post_username VARCHAR(255),
    post_subject VARCHAR(255),
    post_text TEXT
);

-- The help window's topics and the change log (help-database)
CREATE TABLE IF NOT EXISTS Help (
    title VARCHAR(255) PRIMARY KEY,
    help_text TEXT
);

CREATE TABLE IF NOT EXISTS Changelog (
    version VARCHAR(16) PRIMARY KEY,
    changelog_text TEXT
);
