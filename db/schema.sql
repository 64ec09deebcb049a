CREATE TABLE IF NOT EXISTS t_player (
  sid INT NOT NULL, pid INT NOT NULL, name VARCHAR(64), gender INT, icon INT, level INT, money INT,
  exp INT, energy INT, gem INT, recharge INT, fight INT, lastActive DATETIME NULL, muteReleaseTime DATETIME NULL,
  PRIMARY KEY (sid, pid));
CREATE TABLE IF NOT EXISTS t_player_storage (
  sid INT NOT NULL, pid INT NOT NULL, units TEXT NULL, battleProgress TEXT NULL, home TEXT NULL,
  newEquips TEXT NULL, team TEXT NULL, throne TEXT NULL, ext TEXT NULL, PRIMARY KEY (sid, pid));
CREATE TABLE IF NOT EXISTS t_player_history (sid INT, pid INT, data MEDIUMTEXT, time DATETIME NULL);
CREATE TABLE IF NOT EXISTS t_player_mails (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, sid INT, pid INT, sender VARCHAR(64), title VARCHAR(255),
  detail TEXT, items TEXT, time DATETIME NULL);
CREATE TABLE IF NOT EXISTS t_player_ranks (
  sid INT NOT NULL, pid INT NOT NULL, v1 INT NOT NULL DEFAULT 0, v2 INT NOT NULL DEFAULT 0,
  v3 INT NOT NULL DEFAULT 0, v4 INT NOT NULL DEFAULT 0, PRIMARY KEY (sid, pid));
CREATE TABLE IF NOT EXISTS t_player_recharge (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, sid INT, pid INT, platform INT, orderid VARCHAR(64),
  money INT, state INT DEFAULT 0);
CREATE TABLE IF NOT EXISTS t_activities (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, sid INT, state INT DEFAULT 0, start DATETIME NULL, end DATETIME NULL);
CREATE TABLE IF NOT EXISTS t_player_pvp (sid INT NOT NULL, pid INT NOT NULL, rank INT, score INT, PRIMARY KEY (sid, pid));
CREATE TABLE IF NOT EXISTS t_player_petpvp (sid INT NOT NULL, pid INT NOT NULL, rank INT, score INT, PRIMARY KEY (sid, pid));
CREATE TABLE IF NOT EXISTS t_player_records (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, type INT, sid INT, pid INT, tsid INT, tpid INT);
CREATE TABLE IF NOT EXISTS t_player_activity (
  sid INT NOT NULL, pid INT NOT NULL, assists INT NOT NULL DEFAULT 0, friendPoint INT NOT NULL DEFAULT 0,
  PRIMARY KEY (sid, pid));
CREATE TABLE IF NOT EXISTS t_friend_notices (
  sid INT NOT NULL, pid INT NOT NULL, fsid INT NOT NULL, fpid INT NOT NULL, PRIMARY KEY (sid, pid, fsid, fpid));
CREATE TABLE IF NOT EXISTS t_friend_relations (
  sid INT NOT NULL, pid INT NOT NULL, fsid INT NOT NULL, fpid INT NOT NULL, PRIMARY KEY (sid, pid, fsid, fpid));
CREATE TABLE IF NOT EXISTS t_guild (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, sid INT, name VARCHAR(64));
CREATE TABLE IF NOT EXISTS t_guild_member (sid INT NOT NULL, pid INT NOT NULL, guildId INT DEFAULT 0, PRIMARY KEY (sid, pid));
CREATE TABLE IF NOT EXISTS t_cd_key (code VARCHAR(64) NOT NULL PRIMARY KEY);
CREATE TABLE IF NOT EXISTS t_system_notice (
  sid INT, beginTime DATETIME NULL, endTime DATETIME NULL, state INT DEFAULT 0, content TEXT);
CREATE TABLE IF NOT EXISTS t_throne (sid INT NOT NULL, tid INT NOT NULL, throneExt TEXT, PRIMARY KEY (sid, tid));
CREATE TABLE IF NOT EXISTS t_cs_elfContest (
  cid INT NOT NULL, sid INT NOT NULL, pid INT NOT NULL, integral INT, winCount INT, extra TEXT,
  PRIMARY KEY (cid, sid, pid));
CREATE TABLE IF NOT EXISTS t_bestlevel (sid INT NOT NULL PRIMARY KEY, pid INT, level INT, pmid VARCHAR(255), fightValue INT);
CREATE TABLE IF NOT EXISTS t_beast_task (sid INT NOT NULL PRIMARY KEY, week INT, item TEXT, taskWeek INT, lastTime DATETIME NULL);
CREATE TABLE IF NOT EXISTS t_elf_task (sid INT NOT NULL, taskID INT NOT NULL, pmids TEXT, lastTime DATETIME NULL, PRIMARY KEY (sid, taskID));
CREATE TABLE IF NOT EXISTS t_treasure (sid INT, id INT, tid INT, treasureitems TEXT);
CREATE TABLE IF NOT EXISTS gm_game_server (sid INT NOT NULL PRIMARY KEY, connectionString VARCHAR(255));
