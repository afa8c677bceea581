-- The tables and columns of the newhubs database that the Updater's query and Updater.IndexDefinition read.
-- Load it into the database: mysql newhubs < newhubs.sql
CREATE TABLE IF NOT EXISTS region (
  id INT PRIMARY KEY,
  name VARCHAR(255),
  abbreviated VARCHAR(10)
);

CREATE TABLE IF NOT EXISTS region_zip (
  id INT PRIMARY KEY,
  zip VARCHAR(10)
);

CREATE TABLE IF NOT EXISTS listing_type (
  id INT PRIMARY KEY,
  name VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS agent (
  id INT PRIMARY KEY,
  original_name VARCHAR(255),
  address VARCHAR(255),
  phone VARCHAR(50),
  phone_office VARCHAR(50),
  phone_fax VARCHAR(50),
  email VARCHAR(255),
  summary TEXT,
  url VARCHAR(255),
  donotdisplay INT,
  comments TEXT,
  image VARCHAR(255),
  points INT
);

CREATE TABLE IF NOT EXISTS office (
  id INT PRIMARY KEY,
  original_name VARCHAR(255),
  phone VARCHAR(50),
  phone_fax VARCHAR(50),
  url VARCHAR(255),
  slogan VARCHAR(255),
  address_normalized VARCHAR(255)
);

-- active is an INT, not TINYINT(1): the Updater compares it with "1".
CREATE TABLE IF NOT EXISTS listing (
  id INT PRIMARY KEY,
  active INT NOT NULL,
  updated DATETIME NOT NULL,
  region_state_id INT NOT NULL,
  region_city_id INT,
  region_neighborhood_id INT,
  region_zip_id INT,
  region_id INT,
  listing_type_id INT,
  listing_type_parent_id INT,
  listing_agent_primary_id INT,
  listing_agent_1_id INT,
  listing_office_primary_id INT,
  listing_office_1_id INT,
  mls_id VARCHAR(50),
  address VARCHAR(255),
  price DECIMAL(14,2),
  beds INT,
  baths DECIMAL(4,1),
  square_feet INT,
  year_built INT,
  description TEXT,
  KEY (updated)
);
